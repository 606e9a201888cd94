using System.Windows;
using System.Windows.Controls;
using SylaNia.DataLayer;

namespace AlraTro.Views
{
    /// <summary>
    /// Picks the row template of a FileItem from the page's resources: FolderItemTemplate for a folder, else FileItemTemplate.
    /// </summary>
    public class FileTimeDataTemplateSelector : DataTemplateSelector
    {
        private readonly FileBrowse_page mPage;

        public FileTimeDataTemplateSelector(FileBrowse_page page)
        {
            mPage = page;
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            bool folder = ((FileItem)item).File.BasicProperties.IsFolder;
            return mPage.FindResource(folder ? "FolderItemTemplate" : "FileItemTemplate") as DataTemplate;
        }
    }
}
