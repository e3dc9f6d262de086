namespace Talrovik.Desktop;

/// <summary>外观：跟随系统 / 浅色 / 深色（设置值 auto / light / dark）。</summary>
public enum AppearanceMode
{
    Auto,
    Light,
    Dark,
}
