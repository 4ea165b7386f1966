/*
 * Sends log messages to the console, builds the service from the first command-line argument (an
 * empty path when there is none), starts it, opens the bound address in a browser if the config
 * asks, then waits until Ctrl+C or SIGTERM cancels the shared token and stops the service.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ValneRo.App;

// 入口：按命令行给出的配置路径（缺省 server.json）启动服务，Ctrl+C / SIGTERM 时停止。
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        AppLog.LogMessage += Console.WriteLine;
        var svc = await ValneRoService.CreateAsync(args.FirstOrDefault() ?? "");
        using var stop = new CancellationTokenSource();
        // Setting Cancel to true keeps the process running, so the code after the wait can call
        // StopAsync instead of the runtime ending the process.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stop.Cancel(); });

        await svc.StartAsync(stop.Token);
        AppLog.Log($"ValneRo 已启动: {svc.BoundAddress}（Ctrl+C 停止）");
        if (svc.Config.OpenBrowser && !string.IsNullOrEmpty(svc.BoundAddress))
        {
            try { Process.Start(new ProcessStartInfo(svc.BoundAddress) { UseShellExecute = true }); }
            catch (Exception ex) { AppLog.Log($"打开浏览器失败: {ex.Message}"); }
        }

        try { await Task.Delay(Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
        AppLog.Log("正在停止 ValneRo...");
        await svc.StopAsync();
        return 0;
    }
}
