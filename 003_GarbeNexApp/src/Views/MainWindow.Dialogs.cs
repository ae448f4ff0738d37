// App/Views/MainWindow.axaml.cs -- 主視窗 code-behind。

using System.Threading.Tasks; // Task 背景工作 / 異常承接
using Avalonia.Controls;      // Button / DataGrid / Window / Menu / MenuItem / Separator 等控制項型別

namespace GarbeNex.App.Views; // 視窗所在命名空間（C# 14 檔範圍命名空間）

/// <summary>
/// 主視窗 code-behind。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// 以本視窗為擁有者顯示確認對話窗，回傳使用者是否確認。
    /// </summary>
    private async Task<bool> ConfirmAsync(string msg) => await MessageDialog.ConfirmAsync(this, msg, null);
}
