// Stand-in for the Team Foundation client assembly Microsoft.TeamFoundation.VersionControl.Client:
// only the members that TFSWorkItemLink reaches, working on the collection file.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public enum RecursionType { None, Full }

    public enum WorkItemCheckinAction { None, Associate }

    public class VersionControlServer
    {
        public VersionControlServer(TfsTeamProjectCollection collection)
        {
            CollectionFile.Read();
        }

        public string AuthorizedUser
        {
            // This stub returns the local account name, whereas the real property returns the
            // identity the server authenticated.
            get { return Environment.UserName; }
        }

        public Workspace GetWorkspace(string workspaceName, string workspaceOwner)
        {
            Workspace workspace = new Workspace(workspaceName, workspaceOwner);
            return workspace.RowIndex(CollectionFile.Read()) < 0 ? null : workspace;
        }

        /// <summary>
        /// This stub ignores includeChanges, and the changeset it returns carries only its artifact
        /// URI, while the real call can fill in the changeset's changes.
        /// </summary>
        public Changeset GetChangeset(int changesetId, bool includeChanges, bool includeDownloadInfo)
        {
            bool found = CollectionFile.Read().Any(row => row[0] == "changeset" && row[1] == changesetId.ToString());
            return found ? new Changeset(changesetId) : null;
        }
    }

    public class Changeset
    {
        internal Changeset(int changesetId)
        {
            this.ArtifactUri = new Uri("vstfs:///VersionControl/Changeset/" + changesetId);
        }

        public Uri ArtifactUri { get; }
    }

    /// <summary>
    /// A workspace of an owner, with the server paths of its pending changes
    /// </summary>
    public class Workspace
    {
        private readonly string name;
        private readonly string owner;

        internal Workspace(string name, string owner)
        {
            this.name = name;
            this.owner = owner;
        }

        internal int RowIndex(List<string[]> rows)
        {
            return rows.FindIndex(row => row[0] == "workspace" && Is(row[1], this.name) && Is(row[2], this.owner));
        }

        /// <summary>
        /// The pending changes at the items or, with full recursion, under them
        /// </summary>
        public PendingChange[] GetPendingChanges(string[] items, RecursionType recursion, bool includeDownloadInfo)
        {
            List<string[]> rows = CollectionFile.Read();

            return rows[RowIndex(rows)].Skip(3)
                .Where(path => items.Any(item => Is(path, item) || (recursion == RecursionType.Full && path.StartsWith(item.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))))
                .Select(path => new PendingChange(path)).ToArray();
        }

        /// <summary>
        /// Record a new changeset with its notes, take its changes out of the workspace and link the associated work items to it
        /// </summary>
        public int CheckIn(PendingChange[] changes, string author, string comment, CheckinNote checkinNote, WorkItemCheckinInfo[] workItemChanges, PolicyOverrideInfo policyOverride)
        {
            List<string[]> rows = CollectionFile.Read();
            int id = CollectionFile.NextId(rows, "changeset");
            string[] paths = changes.Where(change => change != null).Select(change => change.ServerItem).ToArray();

            rows.Add(new[] { "changeset", id.ToString(), author, comment }.Concat(paths).ToArray());

            foreach (CheckinNoteFieldValue field in checkinNote.Values.Where(field => field != null))
            {
                rows.Add(new[] { "note", id.ToString(), field.Name, field.Value });
            }

            int index = RowIndex(rows);
            rows[index] = rows[index].Where((cell, i) => i < 3 || !paths.Contains(cell)).ToArray();

            foreach (WorkItemCheckinInfo info in workItemChanges.Where(info => info != null && info.CheckinAction == WorkItemCheckinAction.Associate))
            {
                rows.Add(new[] { "link", info.WorkItem.Id.ToString(), new Changeset(id).ArtifactUri.AbsoluteUri });
            }

            CollectionFile.Write(rows);
            return id;
        }

        private static bool Is(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class PendingChange
    {
        internal PendingChange(string serverItem)
        {
            this.ServerItem = serverItem;
        }

        public string ServerItem { get; }
    }

    public class WorkItemCheckinInfo
    {
        public WorkItemCheckinInfo(WorkItem workItem, WorkItemCheckinAction checkinAction)
        {
            this.WorkItem = workItem;
            this.CheckinAction = checkinAction;
        }

        public WorkItem WorkItem { get; }

        public WorkItemCheckinAction CheckinAction { get; }
    }

    public class CheckinNote
    {
        public CheckinNote(CheckinNoteFieldValue[] values)
        {
            this.Values = values;
        }

        public CheckinNoteFieldValue[] Values { get; }
    }

    public class CheckinNoteFieldValue
    {
        public CheckinNoteFieldValue(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class PolicyOverrideInfo
    {
    }
}
