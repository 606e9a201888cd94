/*
 * File categories, numbered from zero in declaration order.
 */
namespace AlraTro.DataLayer
{
    public enum em_tab
    {
        em_image=0,
        em_audio,
        em_video,
        em_document,
        em_compress,
        em_app,
        em_splitfile,
        em_allfile,
    }
}
