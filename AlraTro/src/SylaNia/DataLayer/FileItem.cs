/*
 * Wraps a CoffeeFile as a bindable WPF list item: the constructor derives the display strings for
 * size and for date or duration once, while the getters for name and child count read the file
 * live. The thumbnail is built lazily by LoadThumbnail. It comes from the file's embedded
 * thumbnail bytes, or, for non-folders without bytes, from LoadDefault. LoadDefault tries a local
 * picture thumbnail, then an icon chosen by extension, then one chosen by MIME family. Refresh
 * lets a picture folder with no thumbnail borrow its first child's bytes, and PropertyChanged is
 * raised for checked state, selection mode, child count and thumbnail.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using CoffeeShare.Common;
using BelsaNex.Storage;
using static SylaNia.DataLayer.ConfigManager;
using SylaNia.Utils;

namespace SylaNia.DataLayer
{
    public class FileItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared folder image loaded from the application's packed resources when the class is
        /// first initialized.
        /// </summary>
        public static BitmapImage PIC_FOLDER_ICON = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_NoPics.png", UriKind.RelativeOrAbsolute));

        #region Static Resources

        /// <summary>
        /// Format strings looked up in the application's resources for the singular and plural
        /// picture-count labels; `as string` yields null if a resource is missing or not a string.
        /// </summary>
        private static string STR_PIC_FOLDER = System.Windows.Application.Current.TryFindResource("fileshare_pic_folder_child_num") as string;
        private static string STR_PICS_FOLDER = System.Windows.Application.Current.TryFindResource("fileshare_pic_folder_child_nums") as string;

        #endregion
        #region Private Fields

        private BitmapImage mThumbnail = null;
        private bool m_ischecked = false;
        /// <summary>
        /// Selection state set only through Selected (1), UnSelected (2) and ExitSelectionMode (0).
        /// </summary>
        private int mSelectionMode = 0;

        #endregion
        #region Public Properties

        public bool IsChecked
        {
            get
            {
                return m_ischecked;
            }
            set
            {
                m_ischecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public BitmapImage Thumbnail
        {
            get
            {
                // With no file the thumbnail reads as null, so LoadThumbnail's early return never
                // fires for such an item.
                if (File == null)
                {
                    return null;
                }
                return mThumbnail;
            }
        }

        public string Name
        {
            get
            {
                if (File == null)
                {
                    return "";
                }
                return File.BasicProperties.Name;
            }
        }

        /// <summary>
        /// Picture categories get a localized label from the count; for example, ChildNum 3 formats
        /// STR_PICS_FOLDER with 3, while 1 or 0 uses STR_PIC_FOLDER. Other categories show the
        /// plain ChildNum_No_Cate number.
        /// </summary>
        public string ChildNum
        {
            get
            {
                if (File == null)
                {
                    return "0";
                }

                if (IsPictureCategofy)
                {
                    if (File.BasicProperties.ChildNum > 1)
                    {
                        return string.Format(STR_PICS_FOLDER, File.BasicProperties.ChildNum);
                    }

                    return string.Format(STR_PIC_FOLDER, File.BasicProperties.ChildNum);
                }

                return File.BasicProperties.ChildNum_No_Cate.ToString();
            }
        }

        public string ChildNumNoCate
        {
            get
            {
                if (File == null)
                {
                    return "0";
                }
                return File.BasicProperties.ChildNum_No_Cate.ToString();
            }
        }

        /// <summary>
        /// Preformatted once in the constructor; it stays "0" when the item was built without a
        /// file.
        /// </summary>
        public string Size { get; private set; }

        public uint CategoryHandle { get; private set; }

        public bool IsPictureCategofy
        {
            get
            {
                return CategoryHandle == (uint)FileCategory.PicCategory;
            }
        }

        /// <summary>
        /// Holds a formatted duration for audio and video, otherwise the creation date string; null
        /// when there is no file.
        /// </summary>
        public string DateInfo { get; private set; }

        public CoffeeFile File { get; private set; }

        public int SelectionMode
        {
            get
            {
                return mSelectionMode;
            }
            private set
            {
                mSelectionMode = value;
                OnPropertyChanged("SelectionMode");
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// With a null file only Size is set, so File and DateInfo stay null and the getters fall
        /// back to their empty defaults.
        /// </summary>
        public FileItem(CoffeeFile f,uint handle)
        {
            if (f != null)
            {
                Initialize(f);
            }
            else
            {
                Size = "0";
            }

            // Raises PropertyChanged during construction, before any binding can have subscribed.
            IsChecked = false;
            // Set after Initialize, so IsPictureCategofy is only meaningful once the constructor
            // has finished; LoadDefault and Refresh depend on it.
            CategoryHandle = handle;
        }

        #endregion
        #region Private Methods

        private void Initialize(CoffeeFile f)
        {
            File = f;

            if (!string.IsNullOrEmpty(File.BasicProperties.MimeType))
            {
                // Case-sensitive prefix test, unlike the lowercased MIME checks in LoadDefault; an
                // "Audio/..." type falls to the creation date here.
                if (File.BasicProperties.MimeType.StartsWith("audio") ||
                    f.BasicProperties.MimeType.StartsWith("video"))
                {
                    DateInfo = FileTool.FormatDuration(File.BasicProperties.Duration);
                }
                else
                {
                    DateInfo = File.BasicProperties.DateCreated;
                }
            }
            else
            {
                DateInfo = File.BasicProperties.DateCreated;
            }

            Size = FileTool.FormatFileSize(File.BasicProperties.Size);

            // For the Arabic language setting the already formatted size is replaced by the
            // Arabic-specific formatting of the same byte count.
            if (Instance.CurrentLanguageSetting == em_LanguageSetting.ar_sa)
            {
                Size = FileTool.FormatFileSizeAr(File.BasicProperties.Size);
            }
        }

        /// <summary>
        /// Builds a fallback image in three stages, each running only if the earlier one produced
        /// nothing: a generated thumbnail for local pictures, an icon by file extension, then an
        /// icon by MIME family or the unknown icon.
        /// </summary>
        private BitmapImage LoadDefault()
        {
            BitmapImage ret = null;

            // Only picture-category items with a local path get a generated thumbnail; a null
            // result falls through to the icon lookup.
            if (!string.IsNullOrEmpty(File.LocalPath) && IsPictureCategofy)
            {
                ret = ThumbCreator.GetThumbImage(File.LocalPath);
                if (ret != null)
                {
                    return ret;
                }
            }

            string ext = "";
            // If extracting the extension throws, the error is logged and ext stays empty, so the
            // switch matches nothing and the MIME fallback decides.
            try
            {
                ext = Path.GetExtension(File.BasicProperties.Name);
                if (!string.IsNullOrEmpty(ext))
                {
                    // Lowercased so the switch matches regardless of case, e.g. "Report.PDF" gives
                    // ".pdf" and the PDF icon.
                    ext = ext.ToLower();
                }
            }
            catch (Exception ef)
            {
                Logger.Instance.Error("FileItem:LoadDefault", ef.Message);
            }

            #region Switch File Type

            switch (ext)
            {
                case ".zip":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Compressed_Zip.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".7z":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Compressed_7z.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".rar":
                case ".tar":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Compressed_Rar.png", UriKind.RelativeOrAbsolute));
                        break;
                    }

                //Documents
                case ".doc":
                case ".docx":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Document_Doc.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".pdf":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Document_Pdf.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".ppt":
                case ".pptx":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Document_Ppt.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".txt":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Document_Txt.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".vcard":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Document_Vcard.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".xls":
                case ".xlsx":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Document_Xls.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".xml":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Document_Xml.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".htm":
                case ".html":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Document_Html.png", UriKind.RelativeOrAbsolute));
                        break;
                    }

                //Musics
                case ".flac":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Music_Flac.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".m4a":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Music_M4a.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".mp3":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Music_Mp3.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".wav":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Music_Wav.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".wma":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Music_Wma.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".ape":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Music_Ape.png", UriKind.RelativeOrAbsolute));
                        break;
                    }
                case ".apk":
                    {
                        ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Apk.png", UriKind.RelativeOrAbsolute));
                        break;
                    }

            }

            #endregion

            // Reached only when no extension matched. For example, "notes.md" with MIME
            // "text/markdown" gets the generic document icon, and a file with no MIME type gets
            // the unknown icon.
            if (ret == null && File.BasicProperties.MimeType != null)
            {
                if (File.BasicProperties.MimeType.ToLower().StartsWith("text"))
                {
                    ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Document.png", UriKind.RelativeOrAbsolute));
                }
                else if (File.BasicProperties.MimeType.ToLower().StartsWith("audio"))
                {
                    ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Music.png", UriKind.RelativeOrAbsolute));
                }
                else if (File.BasicProperties.MimeType.ToLower().StartsWith("video"))
                {
                    ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Video.png", UriKind.RelativeOrAbsolute));
                }
                else
                {
                    ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Unknown.png", UriKind.RelativeOrAbsolute));
                }
            }
            else if (ret == null)
            {
                ret = new BitmapImage(new Uri("pack://application:,,,/Resources/FileShare_Unknown.png", UriKind.RelativeOrAbsolute));
            }
          
            return ret;
        }

        #endregion

        #region Public Methods

        public void Selected()
        {
            SelectionMode = 1;
        }

        public void UnSelected()
        {
            SelectionMode = 2;
        }

        public void ExitSelectionMode()
        {
            SelectionMode = 0;
        }

        /// <summary>
        /// Builds the thumbnail at most once, because a non-null Thumbnail returns early. Embedded
        /// bytes take priority. Folders without bytes are left with no thumbnail so Refresh can
        /// fill it later. Any exception is logged and swallowed, leaving the thumbnail unchanged.
        /// </summary>
        public void LoadThumbnail()
        {
            try
            {
                // Read before the early-return check, so the bytes are fetched even when a
                // thumbnail already exists.
                byte[] imgBytes = File.BasicProperties.Thumbnail;
                if (Thumbnail != null)
                    return;

                if (imgBytes == null || imgBytes.Length < 1)
                {
                    // Folders get no default icon here, which keeps mThumbnail null and lets a
                    // later Refresh still assign one.
                    if (!File.BasicProperties.IsFolder)
                    {
                        mThumbnail = LoadDefault();
                    }

                    return;
                }

                // Embedded bytes win over any default icon; they are only consulted while no
                // thumbnail has been built yet.
                mThumbnail = ThumbCreator.ConvertToImage(imgBytes);
            }
            catch (Exception ef)
            {
                Logger.Instance.Error("FileItem:LoadThumbnail", ef.Message);
            }
        }

        /// <summary>
        /// Always re-announces ChildNum so bound counts update after children change.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged("ChildNum");

            // Only a picture folder that still has no thumbnail bytes and at least one child
            // borrows a thumbnail; once the bytes are set this branch is skipped on later calls.
            if (IsPictureCategofy && File.BasicProperties.IsFolder && File.BasicProperties.Thumbnail == null
                && File.Children.Count > 0)
            {
                // Copies the first child's thumbnail bytes onto the folder itself. LoadThumbnail
                // then builds from them, since a folder without bytes was left with no image
                // earlier.
                File.BasicProperties.Thumbnail = File.Children[0].BasicProperties.Thumbnail;
                LoadThumbnail();

                // Raised explicitly because mThumbnail is assigned directly, bypassing any
                // property setter.
                OnPropertyChanged("Thumbnail");
            }
        }

        #endregion

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given property name if any handler is attached; used by
        /// IsChecked, SelectionMode, Refresh and the thumbnail update.
        /// </summary>
        protected void OnPropertyChanged(string key)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(key));
            }
        }
        #endregion
    }
}
