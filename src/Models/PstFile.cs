/*
 * Holds one file's path, name, preformatted size and date text, tick state and password details;
 * only IsSelected raises PropertyChanged, so later changes to the other properties don't refresh a
 * bound view.
 */
using PstSplit.Core;

namespace PstSplit.Models
{
    /// <summary>
    /// A mailbox file in the home page's list.
    /// </summary>
    public class PstFile : ViewModelBase
    {
        public string Path { get; set; }
        public string FileName { get; set; }
        public string Size { get; set; }
        public string ModificationDate { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool IsPasswordProtected { get; set; }
        public string Password { get; set; }
    }
}
