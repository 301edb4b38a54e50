using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Kerosine.Core;
using Kerosine.Services;

namespace Kerosine;

/// <summary>The window: seven pages over the view model; the handlers only pass input on.</summary>
public partial class MainWindow : Window
{
    private static readonly string[] Languages = { "", "en", "ru" };
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        CollectionViewSource.GetDefaultView(vm.Profiles).GroupDescriptions.Add(new PropertyGroupDescription(nameof(ProfileItem.Group)));
        HwidBox.Text = DeviceInfo.Hwid;
        LangBox.SelectedIndex = Math.Max(0, Array.IndexOf(Languages, vm.Settings.Language));
        LangBox.SelectionChanged += async (_, _) =>
            await vm.SaveSettingsAsync(s => s.Language = Languages[LangBox.SelectedIndex], routing: false);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.Page)) return;
            // The split draft starts from what is saved each time the page is entered.
            if (vm.Page == "split") vm.LoadSplitDraft();
            if (vm.Page == "about") _ = vm.LoadVersionsAsync();
        };
    }

    private static T Item<T>(object sender) => (T)((FrameworkElement)sender).DataContext;

    // --- servers -----------------------------------------------------------

    private async void Paste_Click(object sender, RoutedEventArgs e) => await _vm.ImportTextAsync(Clipboard.GetText());

    private async void ImportFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog();
        if (dialog.ShowDialog(this) == true) await _vm.ImportFileAsync(dialog.FileName);
    }

    private async void AddLink_Click(object sender, RoutedEventArgs e)
    {
        var text = LinkBox.Text;
        LinkBox.Clear();
        await _vm.ImportTextAsync(text);
    }

    private async void Select_Click(object sender, RoutedEventArgs e) => await _vm.SelectAsync(Item<ProfileItem>(sender));

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        var item = Item<ProfileItem>(sender);
        var name = Microsoft.VisualBasic.Interaction.InputBox(Loc.T("rename"), "Kerosine", item.Profile.Name).Trim();
        if (name != "") _vm.RenameProfile(item, name);
    }

    private void DeleteProfile_Click(object sender, RoutedEventArgs e) => _vm.DeleteProfile(Item<ProfileItem>(sender));

    // --- subscriptions -----------------------------------------------------

    private async void AddSub_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SubUrl.Text)) return;
        await _vm.AddSubscriptionAsync(SubUrl.Text, SubName.Text);
        SubUrl.Clear();
        SubName.Clear();
    }

    private async void UpdateAll_Click(object sender, RoutedEventArgs e) => await _vm.UpdateAllAsync();

    private async void UpdateSub_Click(object sender, RoutedEventArgs e) => await _vm.UpdateSubscriptionAsync(Item<SubscriptionItem>(sender));

    private void DeleteSub_Click(object sender, RoutedEventArgs e) => _vm.DeleteSubscription(Item<SubscriptionItem>(sender));

    private void Interval_LostFocus(object sender, RoutedEventArgs e)
    {
        if (int.TryParse(((TextBox)sender).Text, out var hours)) _vm.SetInterval(Item<SubscriptionItem>(sender), hours);
    }

    // --- split tunneling ---------------------------------------------------

    private void AddInstalled_Click(object sender, RoutedEventArgs e) => Pick(running: false);

    private void AddRunning_Click(object sender, RoutedEventArgs e) => Pick(running: true);

    private void Pick(bool running)
    {
        var picker = new AppPicker(running) { Owner = this };
        if (picker.ShowDialog() == true) _vm.AddRules(picker.Chosen);
    }

    private void BrowseExe_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "*.exe|*.exe" };
        if (dialog.ShowDialog(this) == true) _vm.AddRules([new AppRule { Path = dialog.FileName, Match = "path" }]);
    }

    private void AddByName_Click(object sender, RoutedEventArgs e)
    {
        var name = RuleName.Text.Trim();
        if (name == "") return;
        _vm.AddRules([new AppRule { Path = name, Match = "name" }]);
        RuleName.Clear();
    }

    private void RemoveRule_Click(object sender, RoutedEventArgs e) => _vm.RemoveRule(Item<RuleItem>(sender));

    private void ClearRules_Click(object sender, RoutedEventArgs e) => _vm.ClearRules();

    private async void SaveSplit_Click(object sender, RoutedEventArgs e) => await _vm.SaveSplitAsync();

    // --- settings ----------------------------------------------------------

    private async void SaveDns_Click(object sender, RoutedEventArgs e) =>
        await _vm.SaveSettingsAsync(s => s.RemoteDns = DnsBox.Text.Trim(), routing: true);

    /// <summary>Each switch names its AppSettings property in Tag; only IPv6 and LAN change routing.</summary>
    private async void Setting_Click(object sender, RoutedEventArgs e)
    {
        var box = (CheckBox)sender;
        var name = (string)box.Tag;
        var on = box.IsChecked == true;
        await _vm.SaveSettingsAsync(s => typeof(AppSettings).GetProperty(name)!.SetValue(s, on),
            routing: name is nameof(AppSettings.Ipv6) or nameof(AppSettings.BypassLan));
    }

    private void CopyHwid_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(DeviceInfo.Hwid);
        _vm.Toast(Loc.T("hwid_copied"));
    }

    private async void InstallService_Click(object sender, RoutedEventArgs e) => await _vm.InstallServiceAsync();

    // --- logs --------------------------------------------------------------

    private async void RefreshLogs_Click(object sender, RoutedEventArgs e) => await _vm.RefreshLogsAsync();

    private void CopyLogs_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(_vm.Logs);

    private async void ClearLogs_Click(object sender, RoutedEventArgs e) => await _vm.ClearLogsAsync();
}
