/*
 * Provides the methods page scripts call through the browser bridge: playing an alarm and picking
 * a file or folder. At construction the alarm path under the common application data folder is
 * resolved and checked. Each play checks again that the file exists and falls back to an embedded
 * alarm when it is missing. The pickers show the Windows common file dialog through the
 * application dispatcher and return the chosen path, or an empty string.
 */
using Agent.Common;
using Agent.Core.Logging;
using Agent.Windows.Client.Properties;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.IO;
using System.Media;

using CefSharp.Wpf;

namespace Agent.Windows.Client {

  public class WrapperUtils {

    private ChromiumWebBrowser browser;

    /// <summary>
    /// Starts true; GetSoundFile and PlaySound set it as the wav file is found missing or found
    /// again.
    /// </summary>
    private bool HasSoundFile { get; set; } = true;
    private string SoundFilePath { get; set; }

    public WrapperUtils(ChromiumWebBrowser browser) {
      this.browser = browser;
      GetSoundFile();
    }

    public void PlaySound() {
      // Logs only on the change from present to missing; while the file stays missing the flag is
      // already false, so nothing more is logged.
      if (HasSoundFile && !File.Exists(SoundFilePath)) {
        App.applicationLog.AddEntry(new LogEntry(Core.Logging.MessageLevel.Info, "WindowsClient.WrapperUtil", "Soundfile has disappeard"));
        HasSoundFile = false;
      }
      // A file that reappears after being missing is used again without a restart.
      if (File.Exists(SoundFilePath)) {
        HasSoundFile = true;
      }
      if (HasSoundFile) {
        using (FileStream SoundFile = new FileStream(SoundFilePath, FileMode.Open, FileAccess.Read)) {
          SoundPlayer player = new SoundPlayer(SoundFile);
          player.Play();
        };
      } else {
        // Fallback alarm embedded in the assembly's resources.
        SoundPlayer player = new SoundPlayer(Resources.Alarm03);
        player.Play();
      }
    }

    public String BrowseFolders() {
      return showFileDialog(true, "Select Folder");
    }
    private static string showFileDialog(bool isFolderPicker, String title) {
      string folderName = string.Empty;
      // Without platform support no dialog appears and the empty string is returned.
      if (CommonFileDialog.IsPlatformSupported == true) {
        // Invoke waits until the dialog closes, so folderName is set before it is returned; a
        // cancelled dialog leaves it empty.
        System.Windows.Application.Current.Dispatcher.Invoke(() => {
          var fbd = new CommonOpenFileDialog();
          fbd.EnsureReadOnly = true;
          fbd.IsFolderPicker = isFolderPicker;
          fbd.AllowNonFileSystemItems = false;
          fbd.Multiselect = false;
          fbd.InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
          fbd.Title = title;
          fbd.DefaultFileName = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

          if (fbd.ShowDialog() == CommonFileDialogResult.Ok) {
            folderName = fbd.FileName;
          }
        });
      }
      return folderName;
    }

    public String BrowseForFiles() {
      return showFileDialog(false, "Select File");
    }

    private void GetSoundFile() {
      string commonDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
      // Returning here leaves SoundFilePath null; File.Exists(null) is false, so PlaySound then
      // uses the embedded alarm.
      if (string.IsNullOrEmpty(commonDataFolder)) {
        HasSoundFile = false;
        App.applicationLog.AddEntry(new LogEntry(Core.Logging.MessageLevel.Info, "WindowsClient.WrapperUtil", "Can't find common data folder"));
        return;
      }

      SoundFilePath = commonDataFolder + @"\Caltetix\GeoNet Agent\Alarms\GeoNetAlarm.wav";
      if (!File.Exists(SoundFilePath)) {
        HasSoundFile = false;
        App.applicationLog.AddEntry(new LogEntry(Core.Logging.MessageLevel.Info, "WindowsClient.WrapperUtil", "Soundfile does not exist"));
      }
    }
  }
}
