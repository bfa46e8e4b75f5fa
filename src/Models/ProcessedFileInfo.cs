using PstSplit.Core;

namespace PstSplit.Models
{
    /// <summary>
    /// A row of the splitting page: one source file, its copied item count and its state.
    /// </summary>
    public class ProcessedFileInfo : ViewModelBase
    {
        public string FileName { get; set; }

        private int _itemCount;
        public int ItemCount
        {
            get => _itemCount;
            set => SetProperty(ref _itemCount, value);
        }

        private string _status;
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }
    }
}
