/*
 * Listens to Unity's log stream and reacts to each logged exception, except while the manager is
 * quitting. If crash reporting is enabled, it can file a silent user report with the current save
 * file attached as gzip data. Unless debug is included or the debug flow gate is open, it then
 * waits for that report to finish, copies the error to the clipboard, shows a native message box
 * and quits. The error and errorAndStack fields hold the first exception recorded and are shared
 * by the reporting and dialog paths.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections;
using System.Runtime.InteropServices;

using UnityEngine;
using UnityEngine.SceneManagement;

using Unity.Cloud.UserReporting;
public class ExceptionHandler : MonoBehaviour
{
    public const bool AlwaysReport = true;

    /// <summary>
    /// Set only while null, so once assigned it blocks further reports and fixes the dialog text.
    /// </summary>
    string error;
    string errorAndStack;

    [DllImport ("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Auto)]
    public static extern int MessageBox([MarshalAs(UnmanagedType.LPWStr)] string hWnd, [MarshalAs(UnmanagedType.LPWStr)] string text, [MarshalAs(UnmanagedType.LPWStr)] string caption, int options);
    public void Awake() {
        // Every log message of any type arrives here; HandleException filters to exceptions.
        Application.logMessageReceived += HandleException; 
    }

    private void ReportCrash(string error, string stack) {
        // Skips when a report is already being built, an error was already recorded, no save name
        // is set, or the save name begins with startup (ordinal comparison).
        if (!UserReportingScript.Instance.isCreatingUserReport && this.error == null && ManagerBehavior.Instance.filename != null && !ManagerBehavior.Instance.filename.StartsWith("startup", StringComparison.Ordinal)) {
            this.error = error;
            errorAndStack = error + "\n" + stack;

            UserReportingScript.Instance.IsInSilentMode = true;
            UserReportingScript.Instance.SendEventsToAnalytics = false;
            UserReportingScript.Instance.SummaryInput.text = error;
            UserReportingScript.Instance.DescriptionInput.text = errorAndStack;
            UserReportingScript.Instance.CategoryDropdown.captionText.text = "Error";
            UserReportingScript.Instance.CreateUserReport((UserReport report) =>
            {
                byte[] data = null;

                // Names ending in .gz are attached as read; other saves are gzip-compressed in
                // memory at the fastest level.
                if(ManagerBehavior.Instance.filename.Substring(ManagerBehavior.Instance.filename.Length - 3, 3) == ".gz") {
                    data = File.ReadAllBytes(Application.persistentDataPath + "/" + ManagerBehavior.Instance.filename);
                } else {
                    FileStream s = File.Open(Application.persistentDataPath + "/" + ManagerBehavior.Instance.filename, System.IO.FileMode.Open);
                    MemoryStream mem = new MemoryStream();
                    // leaveOpen keeps mem readable after gz.Close(), which flushes the compressed
                    // tail, so ToArray must follow that close.
                    GZipStream gz = new GZipStream(mem, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true);
                    s.CopyTo(gz);
                    gz.Close();
                    s.Close();

                    data = mem.ToArray();
                }

                // A new GUID per report gives each attachment a distinct name.
                string filename = System.Guid.NewGuid().ToString() + ".octsav.gz";
                report.Attachments.Add(new UserReportAttachment(filename, filename, "application/octet-stream", data));
            });
        }
    }

    IEnumerator WaitForReportAndShowDialog()
    {
        // The do-while yields at least one end of frame before testing the flag, then keeps
        // yielding until report creation has finished.
        do
        {
            yield return new WaitForEndOfFrame();
        } while (UserReportingScript.Instance.isCreatingUserReport);

        GUIUtility.systemCopyBuffer = "```\nNoble Fates Critical Error:\n" + errorAndStack + "```";
        MessageBox(null, "Noble Fates has experienced the following error and will now close:\n\n" + errorAndStack + "\nPlease report the above error through the appropriate channels - A copy of the error has been placed in your clipboard.\n\nYou should be able to continue by loading your last Auto Save from the main menu.\n\nWe apologize for the inconvenience.", "Critical Error: " + error, 0);
        // MessageBox blocks until the user dismisses it, so Quit runs only afterwards.
        Application.Quit();
        yield return null;
    }

    void HandleException(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Exception) {
            if (ManagerBehavior.Instance.quitting) {
                return;
            }

            if(Manager<SettingsManager>.Instance.GetGlobalBoolValue("Oct.Settings.Global.Reporting.Crashes")) {
                ReportCrash(condition, stackTrace);
            }

            // With debug excluded and the debug gate closed, every exception ends the session;
            // otherwise the handler returns after reporting only.
            if (!ManagerBehavior.IncludeDebug && !Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug")) {
                // Fills the fields when ReportCrash did not, for example with crash reporting off,
                // so the dialog still has text.
                if (error == null) {
                    error = condition;
                    errorAndStack = condition + "\n" + stackTrace;
                }
                StartCoroutine(WaitForReportAndShowDialog());
                return;
            }
        }
    }
}
