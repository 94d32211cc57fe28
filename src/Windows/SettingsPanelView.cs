/*
 * Builds a settings panel in code whose controls edit a draft copy of the dock controller's
 * UiSettings record. That draft is written back only when Save is pressed. Each slider, radio
 * button and check box replaces _draft with a modified copy through a with expression.
 * LoadFromController refills the draft and every control under the _loading flag, so those
 * programmatic updates are not taken as user edits. Save, Reset and Cancel each end by reloading
 * from the controller, while blacklist editing and data clearing skip the draft and act on the
 * controller at once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using weibianji.App.Docking;
using weibianji.App.Localization;

namespace weibianji.App.Windows;

public sealed class SettingsPanelView : UserControl {
    private readonly DockController _controller;
    /// <summary>
    /// Unique per instance, so the radio group names built from it never collide with another
    /// panel's groups.
    /// </summary>
    private readonly string _groupId = Guid.NewGuid().ToString("N");
    private readonly TextBlock _statusText;
    private readonly TextBox _shortcutBox;
    private readonly Button _recordButton;
    private readonly CheckBox _associationCheck;
    /// <summary>
    /// Keyed by the same strings passed to BuildSlider ("width", "height", "gap", "radius");
    /// SetSlider indexes with them and throws on an unknown key.
    /// </summary>
    private readonly Dictionary<string, Slider> _sliders = new();
    private readonly Dictionary<string, TextBlock> _sliderValues = new();
    /// <summary>
    /// Every radio button paired with a predicate that says whether it matches a given settings
    /// record; LoadFromController uses these pairs to set the check marks.
    /// </summary>
    private readonly List<(RadioButton Button, Func<UiSettings, bool> IsSelected)> _radios = new();
    /// <summary>
    /// Pending edits, not yet applied; replaced wholesale on each change rather than mutated.
    /// </summary>
    private UiSettings _draft;
    /// <summary>
    /// True only while LoadFromController is pushing values into controls; change handlers check it
    /// so those pushes do not overwrite _draft.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Whether the next non-modifier key press in the shortcut box should become the new shortcut.
    /// </summary>
    private bool _recording;

    public event Action? CloseRequested;

    public SettingsPanelView(DockController controller, bool showCancel) {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        // Set early so the slider and choice callbacks have a record to copy; LoadFromController
        // at the end sets it again anyway.
        _draft = controller.Settings;

        var stack = new StackPanel();
        stack.Children.Add(UiFactory.SectionTitle(UiText.Get("SettingsWindow_Text_004")));
        // The minimum and maximum bound each slider; for width, values run from -80 to 240 in
        // steps of 1.
        stack.Children.Add(BuildSlider("width", UiText.Get("SettingsWindow_Text_005"), -80, 240, v => _draft = _draft with { SidebarWidthAdjustment = v }));
        stack.Children.Add(BuildSlider("height", UiText.Get("SettingsWindow_Text_006"), -200, 400, v => _draft = _draft with { SidebarHeightAdjustment = v }));
        stack.Children.Add(BuildSlider("gap", UiText.Get("SettingsWindow_Text_007"), -40, 60, v => _draft = _draft with { GapAdjustment = v }));
        stack.Children.Add(BuildSlider("radius", UiText.Get("SettingsWindow_Text_008"), 0, 24, v => _draft = _draft with { WindowCornerRadius = v }));

        stack.Children.Add(BuildChoiceRow(UiText.Get("SettingsWindow_Text_009"),
            Choice(UiText.Get("SettingsWindow_Content_010"), s => s.DockSide == DockSide.Left, () => _draft = _draft with { DockSide = DockSide.Left }),
            Choice(UiText.Get("SettingsWindow_Content_011"), s => s.DockSide == DockSide.Right, () => _draft = _draft with { DockSide = DockSide.Right })));
        stack.Children.Add(BuildChoiceRow(UiText.Get("SettingsWindow_Text_012"),
            Choice(UiText.Get("SettingsWindow_Content_013"), s => s.ExpansionCondition == SidebarExpansionCondition.AlwaysExpanded, () => _draft = _draft with { ExpansionCondition = SidebarExpansionCondition.AlwaysExpanded }),
            Choice(UiText.Get("SettingsWindow_Content_014"), s => s.ExpansionCondition == SidebarExpansionCondition.AlwaysCollapsed, () => _draft = _draft with { ExpansionCondition = SidebarExpansionCondition.AlwaysCollapsed }),
            Choice(UiText.Get("SettingsWindow_Content_015"), s => s.ExpansionCondition == SidebarExpansionCondition.AutoWhenPendingTodos, () => _draft = _draft with { ExpansionCondition = SidebarExpansionCondition.AutoWhenPendingTodos })));
        stack.Children.Add(BuildChoiceRow(UiText.Get("SettingsWindow_Text_016"),
            Choice(UiText.Get("SettingsWindow_Content_017"), s => s.EntryMode == EntryMode.Bubble, () => _draft = _draft with { EntryMode = EntryMode.Bubble }),
            Choice(UiText.Get("SettingsWindow_Content_018"), s => s.EntryMode == EntryMode.EdgeStrip, () => _draft = _draft with { EntryMode = EntryMode.EdgeStrip })));
        stack.Children.Add(BuildChoiceRow(UiText.Get("SettingsWindow_Text_019"),
            Choice(UiText.Get("SettingsWindow_Content_020"), s => s.OpenTrigger == OpenTrigger.Hover, () => _draft = _draft with { OpenTrigger = OpenTrigger.Hover }),
            Choice(UiText.Get("SettingsWindow_Content_021"), s => s.OpenTrigger == OpenTrigger.Click, () => _draft = _draft with { OpenTrigger = OpenTrigger.Click }),
            Choice(UiText.Get("SettingsWindow_Content_022"), s => s.OpenTrigger == OpenTrigger.DoubleClick, () => _draft = _draft with { OpenTrigger = OpenTrigger.DoubleClick })));

        _associationCheck = new CheckBox {
            Content = UiText.Get("SettingsWindow_Content_023"),
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 6),
            Foreground = UiFactory.Brush("#374151")
        };
        // Click fires only for user clicks, not when LoadFromController sets IsChecked, so this
        // handler needs no _loading check.
        _associationCheck.Click += (_, _) => _draft = _draft with {
            EnableCrossConversationAssociationAlerts = _associationCheck.IsChecked == true
        };
        stack.Children.Add(_associationCheck);
        // The blacklist and data-clearing buttons act immediately and are not undone by Cancel.
        stack.Children.Add(UiFactory.Row(UiFactory.Button(UiText.Get("SettingsWindow_Content_024"), OnBlacklistClick, "SecondaryButtonStyle")));

        stack.Children.Add(UiFactory.SectionTitle(UiText.Get("SettingsWindow_Text_001")));
        _shortcutBox = new TextBox {
            Width = 160,
            IsReadOnly = true,
            Padding = new Thickness(6, 3, 6, 3),
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Preview event, so keys are caught before the read-only box handles them.
        _shortcutBox.PreviewKeyDown += OnShortcutKeyDown;
        _recordButton = UiFactory.Button(UiText.Get("SettingsWindow_Content_003"), OnRecordClick, "SecondaryButtonStyle");
        stack.Children.Add(UiFactory.Row(_shortcutBox, _recordButton));

        stack.Children.Add(UiFactory.Text(UiText.Get("SettingsWindow_Text_002"), 11, "#9CA3AF", null, true, new Thickness(0, 0, 0, 8)));
        stack.Children.Add(UiFactory.Row(
            UiFactory.Button(UiText.Get("SidebarWindow_Content_060"), (_, _) => _controller.ResetBubblePosition(), "SecondaryButtonStyle", toolTip: UiText.Get("SidebarWindow_ToolTip_061")),
            UiFactory.Button(UiText.Get("SidebarWindow_Content_058"), OnClearDataClick, "SecondaryButtonStyle", toolTip: UiText.Get("SidebarWindow_ToolTip_059"))));

        _statusText = UiFactory.Text(string.Empty, 12, "#15803D", null, true, new Thickness(0, 4, 0, 6));
        stack.Children.Add(_statusText);

        var buttons = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The Cancel button is only added when the host asks for it; the CloseRequested event is
        // raised only from that button.
        if (showCancel) {
            buttons.Children.Add(UiFactory.Button(UiText.Get("SettingsWindow_Content_025"), OnCancelClick, "SecondaryButtonStyle"));
        }
        buttons.Children.Add(UiFactory.Button(UiText.Get("SettingsWindow_Content_026"), OnResetClick, "SecondaryButtonStyle"));
        buttons.Children.Add(UiFactory.Button(UiText.Get("SettingsWindow_Content_027"), OnSaveClick, "PrimaryButtonStyle", new Thickness(0)));
        stack.Children.Add(buttons);

        var scroll = new ScrollViewer {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = stack
        };
        Content = scroll;
        // Fills the controls from the controller's current settings once every control exists.
        LoadFromController();
    }

    /// <summary>
    /// Discards any unsaved draft and makes the controls show the controller's settings. It also
    /// leaves recording mode, but it does not clear the status text, so a message shown just before
    /// a reload stays visible.
    /// </summary>
    public void LoadFromController() {
        _draft = _controller.Settings;
        _loading = true;
        try {
            SetSlider("width", _draft.SidebarWidthAdjustment);
            SetSlider("height", _draft.SidebarHeightAdjustment);
            SetSlider("gap", _draft.GapAdjustment);
            SetSlider("radius", _draft.WindowCornerRadius);
            foreach (var (button, selected) in _radios) {
                button.IsChecked = selected(_draft);
            }
            _associationCheck.IsChecked = _draft.EnableCrossConversationAssociationAlerts;
            _shortcutBox.Text = _draft.AllMemosShortcut;
            _recording = false;
            _recordButton.Content = UiText.Get("SettingsWindow_Content_003");
        }
        finally {
            _loading = false;
        }
    }

    private FrameworkElement BuildSlider(string key, string label, int min, int max, Action<int> onChanged) {
        var slider = new Slider { Minimum = min, Maximum = max, Width = 180, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
        var value = UiFactory.Text("0", 12, "#6B7280", null, false, new Thickness(8, 0, 0, 0));
        value.Width = 36;
        value.VerticalAlignment = VerticalAlignment.Center;
        // The value label tracks every change, but the draft is updated only for user moves; the
        // cast truncates, and snapping to ticks of 1 keeps values whole.
        slider.ValueChanged += (_, e) => {
            value.Text = ((int)e.NewValue).ToString();
            if (!_loading) {
                onChanged((int)e.NewValue);
            }
        };
        _sliders[key] = slider;
        _sliderValues[key] = value;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        var text = UiFactory.Text(label, 12, "#374151", null, false);
        text.Width = 72;
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        row.Children.Add(slider);
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// The label is written directly so it shows the number even when the slider raises no
    /// ValueChanged, as when the new value equals the current one.
    /// </summary>
    private void SetSlider(string key, int value) {
        _sliders[key].Value = value;
        _sliderValues[key].Text = value.ToString();
    }

    private RadioButton Choice(string text, Func<UiSettings, bool> isSelected, Action onSelected) {
        // The action passed here is guarded by _loading, so checking a button from
        // LoadFromController does not write into the draft.
        var button = UiFactory.Radio(text, _groupId, false, () => {
            if (!_loading) {
                onSelected();
            }
        });
        _radios.Add((button, isSelected));
        return button;
    }

    private StackPanel BuildChoiceRow(string label, params RadioButton[] choices) {
        // Each row gets its own group name, for example the panel id plus ":" plus the row label.
        // Buttons are then exclusive only within their row, replacing the shared _groupId group
        // set by Choice.
        var groupName = _groupId + ":" + label;
        var panel = new WrapPanel { MaxWidth = 300 };
        foreach (var choice in choices) {
            choice.GroupName = groupName;
            choice.Margin = new Thickness(0, 0, 14, 4);
            panel.Children.Add(choice);
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        var labelBlock = UiFactory.Text(label, 12, "#374151", null, false);
        labelBlock.Width = 72;
        labelBlock.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(labelBlock);
        row.Children.Add(panel);
        return row;
    }

    private void OnRecordClick(object sender, RoutedEventArgs e) {
        // A second press cancels recording and leaves the shortcut unchanged.
        _recording = !_recording;
        _recordButton.Content = _recording ? "按下组合键…" : UiText.Get("SettingsWindow_Content_003");
        if (_recording) {
            // Focus sends the following key presses to the box so OnShortcutKeyDown sees them.
            _shortcutBox.Focus();
        }
    }

    private void OnShortcutKeyDown(object sender, KeyEventArgs e) {
        if (!_recording) {
            return;
        }
        // Marked handled before filtering, so even ignored key presses do not reach the box while
        // recording.
        e.Handled = true;
        // When Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A press of a modifier alone is skipped and recording continues, waiting for the key that
        // completes the combination.
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin or Key.System) {
            return;
        }
        var modifiers = Keyboard.Modifiers;
        // A bare key is rejected with an error message; recording stays on so the user can try
        // again.
        if (modifiers == ModifierKeys.None) {
            _statusText.Foreground = UiFactory.Brush("#B91C1C");
            _statusText.Text = "快捷键必须包含修饰键（Ctrl / Shift / Alt / Win）。";
            return;
        }
        // For example, Ctrl+Shift+M gives Format(Control | Shift, M); the resulting string goes
        // into the draft and is saved only with Save.
        var candidate = GlobalShortcutService.Format(modifiers, key);
        _draft = _draft with { AllMemosShortcut = candidate };
        _shortcutBox.Text = candidate;
        _recording = false;
        _recordButton.Content = UiText.Get("SettingsWindow_Content_003");
        _statusText.Text = string.Empty;
    }

    private void OnBlacklistClick(object sender, RoutedEventArgs e) {
        // A null result leaves the blacklist untouched; any other result is saved at once, apart
        // from the settings draft.
        var words = AssociationBlacklistEditor.Edit(Window.GetWindow(this), _controller.GetBlacklistCustomWords());
        if (words != null) {
            _controller.SaveBlacklist(words);
            ShowStatus("关联提醒黑名单已保存。", true);
        }
    }

    private void OnClearDataClick(object sender, RoutedEventArgs e) {
        var confirm = MessageBox.Show(
            Window.GetWindow(this),
            "将清空全部备忘、历史存档、会话绑定与图片附件，且无法恢复。是否继续？",
            UiText.Get("SidebarWindow_Text_110"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Any answer but Yes, including closing the box, leaves the data alone.
        if (confirm != MessageBoxResult.Yes) {
            return;
        }
        // A non-null return is an error message, shown in the failure colour; null means success.
        var error = _controller.ClearAllData();
        ShowStatus(error ?? "本地数据已清空。", error is null);
    }

    private void OnSaveClick(object sender, RoutedEventArgs e) {
        // A non-null return is an error message; either way the controls are then reloaded from
        // the controller.
        var error = _controller.ApplySettings(_draft);
        if (error is not null) {
            ShowStatus(error, false);
            // Reloading after a failure discards the rejected draft, and the error text stays
            // because LoadFromController leaves the status alone.
            LoadFromController();
            return;
        }
        LoadFromController();
        ShowStatus("设置已保存。", true);
    }

    private void OnResetClick(object sender, RoutedEventArgs e) {
        // Restores defaults on the controller directly; unsaved draft edits are dropped by the
        // reload that follows.
        _controller.ResetSettings();
        LoadFromController();
        ShowStatus("已恢复默认设置。", true);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) {
        // Drops unsaved edits before asking the host to close, so reopening shows the stored
        // settings.
        LoadFromController();
        CloseRequested?.Invoke();
    }

    private void ShowStatus(string message, bool success) {
        // Sets the colour from the success flag: one brush for success, another for errors.
        _statusText.Foreground = UiFactory.Brush(success ? "#15803D" : "#B91C1C");
        _statusText.Text = message;
    }
}
