/*
 * Shared helpers for the tests: fresh temporary folders, stores filled through a callback, folders
 * with numbered messages, recipients and selected PstFile entries. The helpers also invoke private
 * methods and set private fields by name through reflection.
 */
using System.Reflection;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using PstSplit.Models;

namespace PstSplit.Tests
{
    /// <summary>
    /// Builds small stores with the Aspose.Email stand-in in a temporary folder, and reaches the
    /// view models' private rules.
    /// </summary>
    internal static class TestStores
    {
        /// <summary>
        /// Each call creates a new uniquely named directory, so tests do not share files.
        /// </summary>
        public static string NewFolder() => Directory.CreateTempSubdirectory("pstsplit-").FullName;

        public static string Create(string folder, string fileName, Action<FolderInfo> fill)
        {
            string path = Path.Combine(folder, fileName);
            // The store is disposed before the path is returned, so the file is closed when a
            // caller opens it.
            using (var pst = PersonalStorage.Create(path, FileFormatVersion.Unicode))
                fill(pst.RootFolder);
            return path;
        }

        public static FolderInfo Folder(this FolderInfo parent, string name, int messages = 0)
        {
            FolderInfo folder = parent.AddSubFolder(name);
            for (int i = 0; i < messages; i++)
                folder.AddMessage(new MapiMessage { Subject = name + " " + i });
            return folder;
        }

        public static MapiRecipient Recipient(MapiRecipientType type, string address, string displayName = null) =>
            new MapiRecipient { RecipientType = type, EmailAddress = address, DisplayName = displayName };

        public static PstFile File(string path) =>
            new PstFile { Path = path, FileName = Path.GetFileName(path), IsSelected = true };

        public static T Call<T>(object target, string method, params object[] args) =>
            (T)target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args)!;

        public static void SetField(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);
    }
}
