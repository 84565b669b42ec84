/*
 * Guards a WPF Button against repeated clicks by using its IsEnabled flag as the only busy marker.
 * StartProcessing disables the button and shows the wait cursor, and EndProcessing re-enables it
 * with the hand cursor. The SafeClick wrappers check the flag, disable the button, run the action
 * and re-enable it in a finally block, so an exception from the action frees the button before the
 * exception reaches the caller.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ElroVio.Helpers;

/// <summary>
/// Buton işlemlerinde double click ve race condition'ı önlemek için yardımcı sınıf
/// </summary>
public static class ButtonHelper
{
    /// <summary>
    /// Butonun işlemde (pasif) olup olmadığını döndürür
    /// </summary>
    public static bool IsProcessing(Button button)
    {
        if (button == null) return false;
        // Busy is inferred from IsEnabled alone, so a button disabled for any other reason also
        // reports as processing.
        return !button.IsEnabled;
    }
    
    /// <summary>
    /// Butonu işleme alır — tüm tıklamaları bloklar
    /// </summary>
    public static void StartProcessing(Button button)
    {
        if (button == null) return;
        
        // Disabling the button makes WPF ignore further clicks on it, and this same flag is what
        // IsProcessing and both SafeClick guards read.
        button.IsEnabled = false;
        button.Cursor = System.Windows.Input.Cursors.Wait;
    }
    
    /// <summary>
    /// Butonu tekrar kullanılabilir yapar
    /// </summary>
    public static void EndProcessing(Button button)
    {
        if (button == null) return;
        
        button.IsEnabled = true;
        button.Cursor = System.Windows.Input.Cursors.Hand;
    }
    
    /// <summary>
    /// Async işlemi butonla korumalı çalıştırır
    /// Double click önlenir ve hata durumunda buton tekrar açılır
    /// </summary>
    public static async Task SafeClickAsync(Button button, Func<Task> action)
    {
        // A disabled button is treated as already running, so a second click during the awaited
        // action returns at once without calling the action again.
        if (button == null || !button.IsEnabled)
            return;
            
        try
        {
            StartProcessing(button);
            await action();
        }
        finally
        {
            // Runs even when the action throws, and always leaves the hand cursor whatever cursor
            // the button had before StartProcessing.
            EndProcessing(button);
        }
    }
    
    /// <summary>
    /// Sync işlemi butonla korumalı çalıştırır
    /// </summary>
    public static void SafeClick(Button button, Action action)
    {
        if (button == null || !button.IsEnabled)
            return;
            
        try
        {
            StartProcessing(button);
            action();
        }
        finally
        {
            EndProcessing(button);
        }
    }
}
