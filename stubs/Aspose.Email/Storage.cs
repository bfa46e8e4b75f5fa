// Stand-in for the Aspose.Email library (PST stores): see README.md. It keeps a plain JSON store
// format of its own in the .pst files that it creates and opens; it does not read Outlook's files.
using System.Text.Json;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion { Unicode }

    internal class StoreData
    {
        public string Password { get; set; }
        /// <summary>The root folder carries the store's display name.</summary>
        public FolderData Root { get; set; }
    }

    internal class FolderData
    {
        public string Name { get; set; } = "";
        public string ContainerClass { get; set; } = "";
        public string EntryId { get; set; } = Guid.NewGuid().ToString("N");
        public List<MessageData> Messages { get; set; } = new List<MessageData>();
        public List<FolderData> Folders { get; set; } = new List<FolderData>();
    }

    internal class MessageData
    {
        public Dictionary<long, string> Properties { get; set; } = new Dictionary<long, string>();
        public List<Dictionary<long, string>> Recipients { get; set; } = new List<Dictionary<long, string>>();
    }

    public class PersonalStorage : IDisposable
    {
        private readonly string _path;
        private readonly StoreData _data;
        private string _saved;

        private PersonalStorage(string path, StoreData data, string saved)
        {
            _path = path;
            _data = data;
            _saved = saved;
            Store = new MessageStore(data);
            RootFolder = new FolderInfo(data.Root);
        }

        /// <summary>Opens a store; a file that is not one throws.</summary>
        public static PersonalStorage FromFile(string path)
        {
            string text = File.ReadAllText(path);
            StoreData data = JsonSerializer.Deserialize<StoreData>(text);
            if (data?.Root == null)
                throw new InvalidDataException("Not a PST store: " + path);
            return new PersonalStorage(path, data, text);
        }

        /// <summary>
        /// The version argument is ignored and the same JSON format is always written; in
        /// Aspose.Email it picks the PST format of the new file.
        /// </summary>
        public static PersonalStorage Create(string path, FileFormatVersion version)
        {
            var storage = new PersonalStorage(path, new StoreData { Root = new FolderData { Name = Path.GetFileNameWithoutExtension(path) } }, null);
            storage.Save();
            return storage;
        }

        public FolderInfo RootFolder { get; }

        public MessageStore Store { get; }

        public MapiMessage ExtractMessage(MessageInfo info) => new MapiMessage(info.Data);

        public void Dispose() => Save();

        /// <summary>Writes the changes, if any, to the file.</summary>
        private void Save()
        {
            string text = JsonSerializer.Serialize(_data);
            if (text != _saved)
                File.WriteAllText(_path, text);
            _saved = text;
        }
    }

    public class MessageStore
    {
        private readonly StoreData _data;

        internal MessageStore(StoreData data) => _data = data;

        public bool IsPasswordProtected => !string.IsNullOrEmpty(_data.Password);

        public bool IsPasswordValid(string password) => !IsPasswordProtected || _data.Password == password;

        public void ChangePassword(string password) => _data.Password = password;

        public void ChangeDisplayName(string name) => _data.Root.Name = name;
    }

    public class FolderInfo
    {
        private readonly FolderData _data;

        internal FolderInfo(FolderData data) => _data = data;

        public string DisplayName => _data.Name;

        public string ContainerClass => _data.ContainerClass;

        public void ChangeContainerClass(string containerClass) => _data.ContainerClass = containerClass;

        public int ContentCount => _data.Messages.Count;

        public bool HasSubFolders => _data.Folders.Count > 0;

        public string EntryIdString => _data.EntryId;

        public FolderInfoCollection GetSubFolders() => new FolderInfoCollection(_data.Folders.Select(f => new FolderInfo(f)));

        public MessageInfoCollection GetContents() => new MessageInfoCollection(_data.Messages.Select(m => new MessageInfo(m)));

        public FolderInfo AddSubFolder(string name)
        {
            var folder = new FolderData { Name = name };
            _data.Folders.Add(folder);
            return new FolderInfo(folder);
        }

        public void AddMessage(MapiMessage message) => _data.Messages.Add(message.ToData());
    }

    public class FolderInfoCollection : List<FolderInfo>
    {
        internal FolderInfoCollection(IEnumerable<FolderInfo> folders) : base(folders) { }
    }

    public class MessageInfo
    {
        internal MessageInfo(MessageData data) => Data = data;

        internal MessageData Data { get; }
    }

    public class MessageInfoCollection : List<MessageInfo>
    {
        internal MessageInfoCollection(IEnumerable<MessageInfo> messages) : base(messages) { }
    }
}
