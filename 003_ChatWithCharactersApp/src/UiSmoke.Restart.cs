/*
 * Drives a save-and-restart check across two processes, using a marker file in the diagnostics
 * folder to tell which phase is running. The first process edits the selected mode in the settings
 * window, records its own process id and the mode id in the marker, then presses the
 * save-and-restart button and waits. The relaunched process finds the marker and confirms that it
 * is a new process, that the old one exited and that the edits were persisted. It then writes a
 * screenshot and a result file.
 */
namespace ChatWithCharacters.App;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using ChatWithCharacters.Core;
using ChatWithCharacters.Presentation;
using ChatWithCharacters.Storage;

/// <summary>Visible UI harness enabled only by the explicit diagnostic setting.</summary>
internal static partial class UiSmoke
{
    private static async Task RestartAsync(PortablePaths paths, MainWindow main)
    {
        Directory.CreateDirectory(paths.Diagnostics);
        var marker = Path.Combine(paths.Diagnostics, "restart-marker.json");
        if (File.Exists(marker))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(marker));
            var originalPid = document.RootElement.GetProperty("processId").GetInt32();
            // Equal ids would mean this process wrote the marker itself, so no restart took place.
            Require(originalPid != Environment.ProcessId, "Restart reused original process.");
            bool exited;
            try
            {
                using var originalProcess = Process.GetProcessById(originalPid);
                exited = originalProcess.HasExited;
            }
            catch (ArgumentException)
            {
                // A very fast restart may already have been reaped; the visible process PID and
                // the saved value below are still the non-vacuous restart evidence.
                exited = true;
            }

            Require(exited, "Restart began before original process exited.");
            var reloaded = await new SettingsRepository(paths).LoadAsync().ConfigureAwait(true);
            var modeId = document.RootElement.GetProperty("modeId").GetGuid();
            // Single throws if the recorded mode is missing from the reloaded settings or appears
            // twice.
            var selected = reloaded.Data.Modes.Single(mode => mode.Id == modeId);
            Require(selected.Browser.StartUrl == "https://example.org/saved-before-restart", "Save did not precede restart.");
            var layout = selected.Layout;
            // These must equal the layout values set in the first phase before saving.
            Require(layout.Width == 975 && layout.Height == 615 && layout.BgmHeight == 135,
                "Restart rolled back saved layout.");
            Capture(main, Path.Combine(paths.Diagnostics, "main-after-restart.png"));
            File.WriteAllText(Path.Combine(paths.Diagnostics, "restart-tests.json"),
                JsonSerializer.Serialize(new { passed = true, originalPid, completedPid = Environment.ProcessId, originalExited = exited, restartRequested = true }));
            return;
        }

        var editor = await main.ViewModel.OpenSettingsAsync().ConfigureAwait(true);
        var window = new SettingsWindow(main, editor, new Decisions());
        window.Saved += main.ViewModel.ApplySaved;
        window.Show();
        await Settle().ConfigureAwait(true);
        editor.Selected.StartUrl = "https://example.org/saved-before-restart";
        editor.Selected.SetLayout(new LayoutSettings(35, 40, 975, 615, false, 0.42, 135));
        // The marker must exist before the click so the relaunched process takes the verification
        // branch.
        File.WriteAllText(marker, JsonSerializer.Serialize(new { processId = Environment.ProcessId, modeId = editor.Selected.Id }));
        Click(Button(window, "保存して再起動"));
        // A working save-and-restart ends this process during the delay, so reaching the throw
        // means no restart happened within 20 seconds.
        await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(true);
        throw new TimeoutException("Save and restart did not exit the original process.");
    }
}
