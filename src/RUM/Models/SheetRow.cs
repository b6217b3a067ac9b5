/*
 * Binds one sheet to a renaming grid. CurrentNumber and CurrentName are plain values, while
 * Selected, ProposedNumber and ProposedName raise PropertyChanged so WPF bindings refresh when
 * code edits them.
 */
using Autodesk.Revit.DB;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RUM.Models
{
    public class SheetRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Rows start selected, so a freshly built list acts on every sheet until it is unchecked.
        /// </summary>
        private bool _selected = true;
        public bool Selected { get => _selected; set { _selected = value; OnPropertyChanged(nameof(Selected)); } }

        public ViewSheet? Sheet { get; set; }
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;

        public string CurrentNumber { get; set; } = "";
        public string CurrentName { get; set; } = "";

        private string _proposedNumber = "";
        public string ProposedNumber { get => _proposedNumber; set { _proposedNumber = value; OnPropertyChanged(nameof(ProposedNumber)); } }

        private string _proposedName = "";
        public string ProposedName { get => _proposedName; set { _proposedName = value; OnPropertyChanged(nameof(ProposedName)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every setter passes nameof explicitly, and it raises the event even when the value is
        /// unchanged.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
