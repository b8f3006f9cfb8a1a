/*
 * Gives JavaScript file-system and shell operations: launching files, folders and Internet
 * Explorer, checking paths, locating standard folders, picking a folder, and creating or deleting
 * paths. The three launch methods swallow every exception, so JavaScript learns nothing of a
 * failure. The existence checks resolve their promises on the calling thread, and only the folder
 * picker is queued onto the UI dispatcher.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Shell;
using ReactNative.Bridge;
using ReactNative.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Geisha
{
  public class GeishaFileUtils : ReactContextNativeModuleBase
  {
    public override string Name
    {
      get
      {
        return "GeishaFileUtils";
      }
    }

    public GeishaFileUtils(ReactContext reactContext)
      : base(reactContext)
    {
    }


    [ReactMethod]
    public void openFile(
      string path)
    {
      try
      {
        // Process.Start with a bare path hands it to the shell, which opens it with the associated
        // application.
        Process.Start(path);
      }
      catch (Exception)
      {
      }
    }

    [ReactMethod]
    public void openFolder(
      string path)
    {
      try
      {
        // get the file attributes for file or directory
        FileAttributes attr = File.GetAttributes(path);

        bool isDirectory = attr.HasFlag(FileAttributes.Directory);
        
        // A folder is opened directly. For a file, Explorer opens the containing folder with the
        // file highlighted: the argument becomes /select,"<full path>", and the quotes keep paths
        // with spaces intact.
        if (isDirectory)
          Process.Start("explorer", path);
        else
          Process.Start("explorer", "/select,\""+ path + "\"");
      }
      catch (Exception)
      {
      }
    }

    [ReactMethod]
    public void openInIE(
      string uri)
    {
      try
      {
        Process.Start("iexplore", uri);
      }
      catch (Exception)
      {
      }
    }

    [ReactMethod]
    public void isFolderExist(
      string path,
      IPromise promise)
    {
      promise.Resolve(Directory.Exists(path));
    }

    [ReactMethod]
    public void isFileExist(
      string path,
      IPromise promise)
    {
      promise.Resolve(File.Exists(path));
    }



    [ReactMethod]
    public void getDefaultDownloadLocation(
      IPromise promise)
    {
      try {
        // If the known Downloads folder cannot be resolved, the promise is rejected with the
        // exception instead of being left pending.
        promise.Resolve(KnownFolders.Downloads.Path);
      } catch (Exception ex) {
        promise.Reject(ex);
      }
    }

    [ReactMethod]
    public void selectFolder(
      string initFolderPath,
      IPromise promise)
    {
      Application.Current.Dispatcher.BeginInvoke((Action)(() => {
        CommonOpenFileDialog dialog = new CommonOpenFileDialog();
        dialog.InitialDirectory = initFolderPath;
        dialog.IsFolderPicker = true;
        // Cancelling the dialog resolves null, so JavaScript must treat null as no selection.
        if (dialog.ShowDialog() == CommonFileDialogResult.Ok) {
          promise.Resolve(dialog.FileName);
        } else {
          promise.Resolve(null);
        }
        dialog.Dispose();
      }));
    }


    [ReactMethod]
    public void getAppLocalFolder(
      IPromise promise)
    {
      promise.Resolve(WindowsStorage.LocalStoragePath);
    }


    [ReactMethod]
    public void ensureFolder(
      string folderPath)
    {
      if (!Directory.Exists(folderPath))
      {
        // CreateDirectory also creates any missing parent folders.
        Directory.CreateDirectory(folderPath);
      }
    }

    [ReactMethod]
    public void deleteFile(
      string filePath)
    {
      // File.Delete does not throw when the file is already absent.
      File.Delete(filePath);
    }

    [ReactMethod]
    public void deleteFolder(
      string folderPath)
    {
      // The true argument also deletes all files and subfolders.
      Directory.Delete(folderPath, true);
    }
  }
}
