namespace RenList_Reloaded
{
    /// <summary>
    /// Indexes into the language tables (English, French, Turkish); each number is the
    /// /*NNN*/ index of its string there.
    /// </summary>
    public enum StringType
    {
        Title = 0,
        Menu_Exit = 22,
        Menu_Options_Protocol_CopyFail = 31,
        BuddyList_ServiceCopyFail = 70,
        ServerData_Title = 74,
        ServerData_Key = 97,
        ServerData_Value = 98,
        BuddyNotification_Online = 115,
        BuddyNotification_SelfOnline = 116,
        TrayIcon_Text = 117,
        AutoUpdate_Latest = 122,
        AutoUpdate_Available = 123,
        AutoUpdate_Failed = 124,
        AutoUpdate_CheckFail = 126,
        AutoUpdate_CheckForUpdates = 127
    }
}
