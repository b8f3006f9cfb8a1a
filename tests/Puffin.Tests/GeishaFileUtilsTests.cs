/*
 * Drives the file helper's promise-based existence checks and its create and delete calls against
 * a fresh temp tree, then checks that the app local folder it reports is the one handed to
 * WindowsStorage.Initialize.
 */
using System;
using System.IO;
using Geisha;
using ReactNative.Bridge;
using ReactNative.Common;
using Xunit;

namespace Puffin.Tests
{
    public class GeishaFileUtilsTests
    {
        [Fact]
        public void ChecksCreatesAndDeletesFilesAndFolders()
        {
            var fileUtils = new GeishaFileUtils(new ReactContext());
            // A new GUID-named root keeps runs apart and lets one deleteFolder call remove
            // everything the test made.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string folder = Path.Combine(root, "downloads");
            string file = Path.Combine(folder, "page.html");

            Assert.Equal(false, TestPromise.AnswerOf(p => fileUtils.isFolderExist(folder, p)));
            fileUtils.ensureFolder(folder);
            Assert.Equal(true, TestPromise.AnswerOf(p => fileUtils.isFolderExist(folder, p)));

            File.WriteAllText(file, "<html/>");
            Assert.Equal(true, TestPromise.AnswerOf(p => fileUtils.isFileExist(file, p)));
            // A folder path is not reported as a file, so isFileExist tells the two kinds apart.
            Assert.Equal(false, TestPromise.AnswerOf(p => fileUtils.isFileExist(folder, p)));
            fileUtils.deleteFile(file);
            Assert.Equal(false, TestPromise.AnswerOf(p => fileUtils.isFileExist(file, p)));

            // Rewriting the file means deleteFolder has to remove a root that is not empty.
            File.WriteAllText(file, "<html/>");
            fileUtils.deleteFolder(root);
            Assert.False(Directory.Exists(root));
        }

        [Fact]
        public void AppLocalFolderIsTheOneGivenToWindowsStorage()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Puffin");
            WindowsStorage.Initialize(folder);
            Assert.Equal(folder, TestPromise.AnswerOf(p => new GeishaFileUtils(new ReactContext()).getAppLocalFolder(p)));
        }
    }
}
