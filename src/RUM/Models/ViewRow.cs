/*
 * Represents one view in a selectable list for renaming, showing its name, type and sheet
 * placement as text. Selected, ViewName and ProposedName notify WPF bindings on change. ViewType
 * and SheetInfo do not, so later changes to them are not shown in the grid.
 */
using Autodesk.Revit.DB;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RUM.Models
{
    public class ViewRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Rows start selected, so every view is included until it is unchecked.
        /// </summary>
        private bool _selected = true;

        public bool Selected
        {
            get => _selected;
            set { _selected = value; OnPropertyChanged(nameof(Selected)); }
        }

        public View View { get; set; }
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;

        private string _viewName = string.Empty;

        public string ViewName
        {
            get => _viewName;
            set { _viewName = value; OnPropertyChanged(nameof(ViewName)); }
        }

        public string ViewType { get; set; } = string.Empty;

        public string SheetInfo { get; set; } = string.Empty;

        private string _proposedName = string.Empty;

        public string ProposedName
        {
            get => _proposedName;
            // Null is stored as an empty string, so ProposedName never reads as null.
            set { _proposedName = value ?? string.Empty; OnPropertyChanged(nameof(ProposedName)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
