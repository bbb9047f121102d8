// Stand-in for the Team Foundation client assembly Microsoft.TeamFoundation.WorkItemTracking.Client:
// only the members that TFSWorkItemLink reaches, working on the collection file.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// The fields of a work item, in the order of the cells after "workitem" in its row
    /// </summary>
    public enum CoreField { Id, TeamProject, WorkItemType, Title, State, AssignedTo }

    public class Field
    {
        public object Value { get; set; }
    }

    public class WorkItem
    {
        /// <summary>
        /// A new work item of a type: in state New, assigned to no one, given its id when saved
        /// </summary>
        public WorkItem(WorkItemType type)
            : this(new[] { "workitem", "0", type.Project.Name, type.Name, "", "New", "" }, new List<string[]>())
        {
        }

        internal WorkItem(string[] row, List<string[]> rows)
        {
            this.Fields = new Dictionary<CoreField, Field>();

            for (int cell = 1; cell < 7; cell++)
            {
                this.Fields[(CoreField)(cell - 1)] = new Field { Value = cell == 1 ? (object)int.Parse(row[1]) : row[cell] };
            }

            this.Links = rows.Where(r => r[0] == "link" && r[1] == row[1])
                .Select(r => (Link)new ExternalLink(new RegisteredLinkType(ArtifactLinkIds.Changeset), r[2])).ToList();
        }

        public Dictionary<CoreField, Field> Fields { get; }

        public List<Link> Links { get; }

        public string History { get; set; }

        public int Id
        {
            get { return (int)this.Fields[CoreField.Id].Value; }
        }

        public string Title
        {
            get { return (string)this.Fields[CoreField.Title].Value; }
            set { this.Fields[CoreField.Title].Value = value; }
        }

        /// <summary>
        /// Write the work item's row, its links as they now are and the history that was set
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(this.Title))
            {
                throw new InvalidOperationException("A work item can't be saved without a Title.");
            }

            List<string[]> rows = CollectionFile.Read();

            if (this.Id == 0)
            {
                this.Fields[CoreField.Id].Value = CollectionFile.NextId(rows, "workitem");
            }

            string id = this.Id.ToString();
            string[] row = new[] { "workitem" }.Concat(this.Fields.OrderBy(field => field.Key).Select(field => field.Value.Value.ToString())).ToArray();
            int index = rows.FindIndex(r => r[0] == "workitem" && r[1] == id);

            if (index < 0)
            {
                rows.Add(row);
            }
            else
            {
                rows[index] = row;
            }

            List<string> uris = this.Links.OfType<ExternalLink>().Select(link => link.LinkedArtifactUri).ToList();
            rows.RemoveAll(r => r[0] == "link" && r[1] == id && !uris.Contains(r[2]));
            rows.AddRange(uris.Where(uri => !rows.Any(r => r[0] == "link" && r[1] == id && r[2] == uri)).Select(uri => new[] { "link", id, uri }).ToList());

            if (this.History != null)
            {
                rows.Add(new[] { "history", id, this.History });
                this.History = null;
            }

            CollectionFile.Write(rows);
        }
    }

    public abstract class Link
    {
    }

    /// <summary>
    /// A link to an artifact such as a changeset; equal to another of the same type and URI
    /// </summary>
    public class ExternalLink : Link
    {
        public ExternalLink(RegisteredLinkType linkType, string artifactUri)
        {
            this.ArtifactLinkType = linkType;
            this.LinkedArtifactUri = artifactUri;
        }

        public RegisteredLinkType ArtifactLinkType { get; }

        public string LinkedArtifactUri { get; }

        public override bool Equals(object obj)
        {
            ExternalLink other = obj as ExternalLink;
            return other != null && other.ArtifactLinkType.Name == this.ArtifactLinkType.Name && other.LinkedArtifactUri == this.LinkedArtifactUri;
        }

        public override int GetHashCode()
        {
            return this.LinkedArtifactUri.GetHashCode();
        }
    }
}
