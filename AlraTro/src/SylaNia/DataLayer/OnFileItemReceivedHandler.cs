/*
 * Callback delegate that receives a FileItem together with a bEnd flag.
 */
namespace SylaNia.DataLayer
{
    delegate void OnFileItemReceived(FileItem item, bool bEnd);
}
