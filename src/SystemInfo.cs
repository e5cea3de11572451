namespace Bt_Wpf
{
    /// <summary>
    /// Created by btn_systemInfo only; nothing reads a member of it.
    /// </summary>
    class SystemInfo
    {
    }
}
