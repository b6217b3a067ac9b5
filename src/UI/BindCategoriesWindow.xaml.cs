/*
 * Modal picker that lists the document's categories that accept bound parameters, sorted by name.
 * The caller reads the user's multi-row selection and the add-or-replace choice through two
 * properties after ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;

namespace BeldeVel.UI
{
    public partial class BindCategoriesWindow : Window
    {
        public class CatRow { public string Name { get; set; } public string CatType { get; set; } public Category Category { get; set; } }
        public bool ReplaceMode => RbReplace.IsChecked == true;
        /// <summary>
        /// Reads the grid selection live, so the caller can still use it after Close. Rows whose
        /// Category is null are dropped.
        /// </summary>
        public List<Category> SelectedCategories => GridCats.SelectedItems.Cast<CatRow>().Select(x=>x.Category).Where(c=>c!=null).ToList();

        public BindCategoriesWindow(Document doc)
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            var rows = new List<CatRow>();
            foreach (Category c in doc.Settings.Categories)
            {
                if (c==null) continue;
                // Categories that cannot take parameter bindings are left out, so every listed row
                // is a valid binding target.
                if (!c.AllowsBoundParameters) continue;
                rows.Add(new CatRow{ Name=c.Name, CatType=c.CategoryType.ToString(), Category=c });
            }
            GridCats.ItemsSource = rows.OrderBy(x=>x.Name).ToList();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e){ DialogResult=false; Close(); }
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // Clicking Apply with nothing selected keeps the dialog open. Only a nonempty
            // selection closes it with DialogResult true.
            if (!SelectedCategories.Any())
            {
                MessageBox.Show("Selecciona al menos una categoría.", "RÜM");
                return;
            }
            DialogResult=true; Close();
        }
    }
}
