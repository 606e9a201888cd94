/*
 * Declares the COM interface IAsyncOperation with its interface ID, for asynchronous data
 * transfer. The methods must stay in this order because COM calls them by vtable position.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SylaNia.DataLayer
{
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4")]
    interface IAsyncOperation
    {

        void SetAsyncMode([In] int fDoOpAsync);
        void GetAsyncMode(out int pfIsOpAsync);
        void StartOperation([In] IBindCtx pbcReserved);
        void InOperation(out int pfInAsyncOp);
        void EndOperation([In] int hResult, [In] IBindCtx pbcReserved, 
                         [In] uint dwEffects);
    }
}
