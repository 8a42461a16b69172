/*
 * Applies the shared window look. Apply merges an optional second theme into the window, picks a
 * dialog or window style, and binds the standard caption commands to the SystemCommands helpers.
 * KeepFrameOnMaximize swaps the border width while the window is maximized.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace BrariTecStudio.Ui;

/// <summary>
/// 全ウィンドウ共通の外観・操作を適用する。
/// </summary>
public static class OasWindow
{
    /// <summary>ウィンドウへ追加する第 2 テーマ。</summary>
    public static Uri? SecondaryTheme { get; set; }

    public static void Apply(Window window, bool dialog = false)
    {
        // The theme is merged first, so the style lookup below can also find resources from it.
        EnsureSecondaryTheme(window);
        if (window.TryFindResource(dialog ? "Ui.Dialog" : "Ui.Window") is Style style)
        {
            window.Style = style;
        }

        // Without these bindings, caption commands raised inside the window have no handler.
        window.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand,
            (_, _) => SystemCommands.CloseWindow(window)));
        window.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand,
            (_, _) => SystemCommands.MinimizeWindow(window)));
        window.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand,
            (_, _) => SystemCommands.MaximizeWindow(window)));
        window.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand,
            (_, _) => SystemCommands.RestoreWindow(window)));
    }

    /// <summary>
    /// 第 2 テーマをウィンドウへ直接入れる。
    /// 途中の辞書をすべて辿り、入っていなければ足す。
    /// </summary>
    public static void EnsureSecondaryTheme(Window window)
    {
        // Any merged dictionary, at any depth, whose source contains "Cream" in any case counts as
        // the theme already present, so repeated calls don't add it twice.
        if (SecondaryTheme is null || HasCreamTheme(window.Resources))
        {
            return;
        }
        window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = SecondaryTheme });
    }

    private static bool HasCreamTheme(ResourceDictionary dictionary) =>
        dictionary.MergedDictionaries.Any(d =>
            (d.Source?.OriginalString.Contains("Cream", StringComparison.OrdinalIgnoreCase) ?? false)
            || HasCreamTheme(d));

    /// <summary>
    /// 最大化状態でもフレームが残るよう、最大化時だけ縁の幅を差し替える。
    /// </summary>
    public static void KeepFrameOnMaximize(Window window)
    {
        // The border in place at call time is captured and restored whenever the window leaves the
        // maximized state; when maximized, every side is 7 pixels.
        Thickness normal = window.BorderThickness;
        window.StateChanged += (_, _) =>
        {
            window.BorderThickness = window.WindowState == WindowState.Maximized
                ? new Thickness(7)
                : normal;
        };
    }
}
