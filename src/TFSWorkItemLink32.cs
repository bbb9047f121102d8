/*
 * Exposes a COM-creatable class that forwards every interface call unchanged to a single
 * TFSWorkItem instance and returns its result. Only WorkItemFields is answered locally, from a
 * fixed array. Each instance creates its own TFSWorkItem in the constructor, so calls made on
 * different instances never reach the same object.
 */
using System;
using System.Runtime.InteropServices;

namespace TFSWorkItemLink
{
    [Guid("01554AB9-8BE1-404C-AED2-322013CEDEB0")]
    [ComVisible(true)]
    public class TFSWorkItemLink32 : System.MarshalByRefObject, ITFSWorkItemLink32
    {

        /// <summary>
        /// Created once in the constructor and never replaced; all delegating methods go through
        /// it.
        /// </summary>
        private TFSWorkItem tfsWorkItem;

        /// <summary>
        /// Readonly fixes only the reference: WorkItemFields hands out this same array, so callers
        /// can change its elements.
        /// </summary>
        public readonly string[] workItemFields = new string[] { "ID", "Title", "TeamProject", "WorkItemType", "State", "AssignedTo" };


        /// <summary>
        /// COM activation requires this public parameterless constructor.
        /// </summary>
        public TFSWorkItemLink32()
        {
            tfsWorkItem = new TFSWorkItem();
        }

        #region ITFSWorkItemLink32 Members

        public string[] WorkItemFields()
        {
            return workItemFields;
        }

        public bool URLInitialized()
        {
            return tfsWorkItem.URLInitialized();
        }

        public int CheckInRevisionWithWorkItems(string FileNames, string WorkSpaceName, string UserName, string Comment, string WorkItemIDs, string CheckinNote, string PolicyOverrideInfo)
        {
            return tfsWorkItem.CheckInRevisionWithWorkItems(FileNames, WorkSpaceName, UserName, Comment, WorkItemIDs, CheckinNote, PolicyOverrideInfo);
        }

        public int LinkWorkItemToChangeset(int WorkItemID, int ChangeSetID, bool Resolve, string Comment)
        {
            return tfsWorkItem.LinkWorkItemToChangeset(WorkItemID, ChangeSetID, Resolve, Comment);
        }

        public string GetWorkItems(string TeamProject,bool AllUsers)
        {
            return tfsWorkItem.GetWorkItems(TeamProject, AllUsers);
        }

        public string GetWorkItems(string TeamProject, string Folder, string QueryName)
        {
            return tfsWorkItem.GetWorkItems(TeamProject, Folder, QueryName);
        }

        public string GetWorkItems(string Filter)
        {
            return tfsWorkItem.GetWorkItems(Filter);
        }

        public string LastError()
        {
            return tfsWorkItem.LastError();
        }

        public string ConnectionURI()
        {
            return tfsWorkItem.ConnectionURI();
        }

        public int InitializeURI(string URI)
        {
            return tfsWorkItem.InitializeURI(URI);
        }

        public int NewWorkItem()
        {
            return tfsWorkItem.NewWorkItem();
        }

        public int  UnLinkWorkItemFromChangeset(int WorkItemID, int ChangeSetID)
        {
            return tfsWorkItem.UnLinkWorkItemFromChangeset(WorkItemID, ChangeSetID);
        }
        #endregion
    }

}
