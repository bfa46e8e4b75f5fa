using PstSplit.Core;

namespace PstSplit.Models
{
    /// <summary>
    /// An address for the mail-id rule, with where it was found (From, To, CC, BCC or CSV).
    /// </summary>
    public class EmailIdItem : ViewModelBase
    {
        public string Email { get; set; }
        public string Source { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
