// Stand-in for VirtualFileDataObject, an outside drag source (a published sample, changed by the app's authors) that offers files which
// do not exist yet as shell virtual files (FILEDESCRIPTOR/FILECONTENTS); no registry serves it. Written from the app's calls only.
// net48 with UseWPF and EnableWindowsTargeting, not netstandard2.0: it is a WPF data object and drag source.
// It offers the files as a plain file drop instead: when the drop target first asks for them, each descriptor's StreamContents writes its
// file into a new folder under the temp path on a worker thread (the UI thread keeps dispatching, so the start callback's progress
// dialog runs), the end callback follows, and the target gets the paths of the files written completely.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SylaNia.DataLayer
{
    public class VirtualFileDataObject : System.Windows.IDataObject
    {
        public class FileDescriptor
        {
            public string Name { get; set; }
            public long? Length { get; set; }
            /// <summary>Writes the file into the stream; false when it was not completed.</summary>
            public Func<Stream, bool> StreamContents { get; set; }
        }

        private static volatile bool sCanceled;
        private readonly Action<VirtualFileDataObject> mStart, mEnd;
        private readonly DataObject mOther = new DataObject();
        private FileDescriptor[] mFiles = new FileDescriptor[0];
        private string[] mPaths;

        public VirtualFileDataObject(Action<VirtualFileDataObject> start, Action<VirtualFileDataObject> end)
        {
            mStart = start;
            mEnd = end;
        }

        public void SetData(IEnumerable<FileDescriptor> files) { mFiles = files.ToArray(); }

        /// <summary>Files not yet written when the transfer is cancelled are left out.</summary>
        public static void Cancel() { sCanceled = true; }

        /// <summary>The original ends a touch drag here; WPF's drag loop already ends on the touch's promoted mouse-up.</summary>
        public static void Drop() { }

        public static void DoDragDrop(DependencyObject source, VirtualFileDataObject data, DragDropEffects effects, bool touch, Cursor cursor)
        {
            sCanceled = false;
            GiveFeedbackEventHandler feedback = (s, e) => { e.UseDefaultCursors = false; Mouse.SetCursor(cursor); e.Handled = true; };
            if (cursor != null) DragDrop.AddGiveFeedbackHandler(source, feedback);
            try { DragDrop.DoDragDrop(source, data, effects); }
            finally { DragDrop.RemoveGiveFeedbackHandler(source, feedback); }
        }

        private string[] Files()
        {
            if (mPaths != null) return mPaths;
            string dir = Path.Combine(Path.GetTempPath(), "MateTrans", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var written = new List<string>();
            var frame = new DispatcherFrame();
            mStart(this);
            Task.Run(() =>
            {
                try
                {
                    foreach (var f in mFiles.TakeWhile(f => !sCanceled))
                    {
                        string path = Path.Combine(dir, f.Name);
                        bool done;
                        using (var fs = File.Create(path)) done = f.StreamContents(fs);
                        if (done) written.Add(path); else File.Delete(path);
                    }
                }
                finally
                {
                    mEnd(this);
                    frame.Continue = false;
                }
            });
            Dispatcher.PushFrame(frame);
            return mPaths = written.ToArray();
        }

        private static bool IsDrop(string format) { return format == DataFormats.FileDrop; }
        public object GetData(string format) { return IsDrop(format) ? Files() : mOther.GetData(format); }
        public object GetData(string format, bool autoConvert) { return IsDrop(format) ? Files() : mOther.GetData(format, autoConvert); }
        public object GetData(Type format) { return mOther.GetData(format); }
        public bool GetDataPresent(string format) { return IsDrop(format) || mOther.GetDataPresent(format); }
        public bool GetDataPresent(string format, bool autoConvert) { return IsDrop(format) || mOther.GetDataPresent(format, autoConvert); }
        public bool GetDataPresent(Type format) { return mOther.GetDataPresent(format); }
        public string[] GetFormats() { return GetFormats(true); }
        public string[] GetFormats(bool autoConvert) { return new[] { DataFormats.FileDrop }.Concat(mOther.GetFormats(autoConvert)).ToArray(); }
        public void SetData(object data) { mOther.SetData(data); }
        public void SetData(string format, object data) { mOther.SetData(format, data); }
        public void SetData(string format, object data, bool autoConvert) { mOther.SetData(format, data, autoConvert); }
        public void SetData(Type format, object data) { mOther.SetData(format, data); }
    }
}
