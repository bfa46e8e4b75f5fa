using System.Collections.ObjectModel;
using Aspose.Email.Storage.Pst;
using PstSplit.Core;

namespace PstSplit.Models
{
    /// <summary>
    /// A node of the folder tree: the root, a mailbox file or one of its folders.
    /// </summary>
    public class SourceNode : ViewModelBase
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string FolderPath { get; set; }
        public FolderInfo FolderInfo { get; set; }
        public int ItemCount { get; set; }
        public bool ShowCount { get; set; }
        public string IconPath { get; set; }
        public bool IsExpanded { get; set; }
        public ObservableCollection<SourceNode> Children { get; set; } = new ObservableCollection<SourceNode>();

        /// <summary>Called with the node and its new state whenever IsSelected changes.</summary>
        public Action<SourceNode, bool> SelectionChanged { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value))
                    SelectionChanged?.Invoke(this, value);
            }
        }
    }
}
