// Stand-in for the Team Foundation client assembly Microsoft.TeamFoundation.WorkItemTracking.Client:
// only the members that TFSWorkItemLink reaches, working on the collection file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// The work items, team projects and stored queries of the collection
    /// </summary>
    public class WorkItemStore
    {
        /// <summary>
        /// The collectionUrl argument is ignored, where the real WorkItemStore connects to the
        /// server at that URL.
        /// </summary>
        public WorkItemStore(string collectionUrl)
        {
            CollectionFile.Read();
        }

        /// <summary>
        /// Only the changeset link type is registered here, whereas a real store lists every link
        /// type registered on the server.
        /// </summary>
        public Dictionary<string, RegisteredLinkType> RegisteredLinkTypes { get; } = new Dictionary<string, RegisteredLinkType>
        {
            { ArtifactLinkIds.Changeset, new RegisteredLinkType(ArtifactLinkIds.Changeset) }
        };

        public ProjectCollection Projects
        {
            get
            {
                List<string[]> rows = CollectionFile.Read();
                ProjectCollection projects = new ProjectCollection();
                projects.AddRange(rows.Where(row => row[0] == "project").Select(row => new Project(row, rows)));
                return projects;
            }
        }

        public WorkItem GetWorkItem(int id)
        {
            // This gives null when no work item has the id, where the real GetWorkItem throws
            // DeniedOrNotExistException.
            return WorkItems().FirstOrDefault(wi => wi.Id == id);
        }

        public List<WorkItem> Query(string wiql)
        {
            return Query(wiql, new Hashtable());
        }

        /// <summary>
        /// Run a WIQL query; its macros other than @me are looked up in the context
        /// </summary>
        public List<WorkItem> Query(string wiql, IDictionary context)
        {
            return new Wiql(wiql, context).Run(WorkItems());
        }

        private IEnumerable<WorkItem> WorkItems()
        {
            List<string[]> rows = CollectionFile.Read();
            return rows.Where(row => row[0] == "workitem").Select(row => new WorkItem(row, rows));
        }
    }

    public class ProjectCollection : List<Project>
    {
        public Project this[string name]
        {
            get { return this.Find(project => project.Name == name) ?? throw new ArgumentException("Team project " + name + " does not exist."); }
        }
    }

    public class Project
    {
        internal Project(string[] row, List<string[]> rows)
        {
            this.Name = row[1];
            this.WorkItemTypes = row.Skip(2).Select(type => new WorkItemType(this, type)).ToList();
            this.QueryHierarchy = new QueryFolder();

            foreach (string[] query in rows.Where(r => r[0] == "query" && r[1] == this.Name))
            {
                if (!this.QueryHierarchy.ContainsKey(query[2]))
                {
                    this.QueryHierarchy[query[2]] = new QueryFolder();
                }
                ((QueryFolder)this.QueryHierarchy[query[2]])[query[3]] = new QueryDefinition(query[4]);
            }
        }

        public string Name { get; }

        public List<WorkItemType> WorkItemTypes { get; }

        public QueryFolder QueryHierarchy { get; }
    }

    public class WorkItemType
    {
        internal WorkItemType(Project project, string name)
        {
            this.Project = project;
            this.Name = name;
        }

        public Project Project { get; }

        public string Name { get; }
    }

    /// <summary>
    /// A folder of stored queries and further folders, by name
    /// </summary>
    public class QueryFolder : Dictionary<string, object>
    {
    }

    public class QueryDefinition
    {
        internal QueryDefinition(string queryText)
        {
            this.QueryText = queryText;
        }

        public string QueryText { get; }
    }

    public class RegisteredLinkType
    {
        internal RegisteredLinkType(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
    }
}
