/*
 * Declares the COM-visible contract a client uses to set a connection URI, read work items as
 * strings, check in files with linked work items, and link or unlink work items and changesets.
 */
using System;
using System.Runtime.InteropServices;

[Guid("43902877-A173-4BE5-A5B7-08469DDB32A9")]
[ComVisible(true)]
public interface ITFSWorkItemLink32
{
    bool URLInitialized();
    int CheckInRevisionWithWorkItems(string FileNames, string WorkSpaceName, string UserName, string Comment, string WorkItemIDs, string CheckinNote, string PolicyOverrideInfo);
    int InitializeURI(string URI);
    int LinkWorkItemToChangeset(int WorkItemID, int ChangeSetID, bool Resolve, string Comment);
    int NewWorkItem();
    int UnLinkWorkItemFromChangeset(int WorkItemID, int ChangeSetID);
    string ConnectionURI();
    /// <summary>
    /// COM type library export renames overloads after the first, such as GetWorkItems_2, so COM
    /// callers see three distinct names.
    /// </summary>
    string GetWorkItems(string TeamProject, bool AllUsers);
    string GetWorkItems(string QueryText);
    string GetWorkItems(string TeamProject, string Folder,  string QueryName);
    string LastError();
    string[] WorkItemFields();
}
