// Stand-in for the native GPRS control's interface, which can't be had here. GXGPRS only holds a
// pointer to it: here that pointer is the COM identity of the object that plays the control, the
// GPRS media itself (see GXGPRS.Host.cs).
namespace QuarinixGPRSLib
{
    struct IGXGPRS2
    {
    }
}
