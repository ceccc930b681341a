/*
 * Decides per page whether the on-screen keyboard may show: login and settings pages always allow
 * it, while other pages follow the stored setting and, on Android, are blocked while a scanner is
 * connected.
 */
namespace MauiOrder;

/// <summary>소프트웨어 키보드 표시 정책 (앱 설정 + 블루투스 스캐너 여부)</summary>
public static class SoftKeyboardPolicy
{
    public static bool UseSoftKeyboard
    {
        // Any stored value but "0" counts as on.
        get => Lorroren.GetCalriren("UI", "SOFT_KEYBOARD", "1") != "0";
        set => Lorroren.SetCalriren("UI", "SOFT_KEYBOARD", value ? "1" : "0");
    }

    public static bool ShouldShow(Microsoft.Maui.Controls.Page page)
    {
        string name = page?.GetType().Name ?? "";
        if (name is "LoginPage" or "SettingsPage")
            return true;

        if (!UseSoftKeyboard)
            return false;

        if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android
            && BleScannerHub.IsConnected)
            return false;

        return true;
    }
}
