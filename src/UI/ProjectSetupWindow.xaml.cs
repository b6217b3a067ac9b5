/*
 * Edits the source-file tag of a project setup object and hands the edited object back through
 * Result.
 */
using System;
using System.Windows;
using Autodesk.Revit.UI;
using BeldeVel.Models;

namespace BeldeVel.UI
{
    public partial class ProjectSetupWindow : Window
    {
        public RumProjectSetupInfo Result { get; private set; }

        public ProjectSetupWindow(UIApplication uiapp, RumProjectSetupInfo info)
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            RevitWindowHelper.SetOwner(this, uiapp);
            LoadInfo(info);
        }

        private void LoadInfo(RumProjectSetupInfo info)
        {
            // A null input is replaced by a default object, so Result is never null when
            // Save_Click runs.
            Result = info ?? RumProjectSetupInfo.CreateDefault();

            // A blank tag shows the document title in the box instead.
            string tag = string.IsNullOrWhiteSpace(Result.SourceFileTag)
                ? Result.DocumentTitle
                : Result.SourceFileTag;
            SourceFileBox.Text = tag ?? string.Empty;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The object is changed in place; a blank box saves an empty tag, which the next load
            // replaces with the title.
            Result.SourceFileTag = SourceFileBox.Text?.Trim();

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
