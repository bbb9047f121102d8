/*
 * Each test gets its own temporary collection file, seeded in the constructor and deleted in
 * Dispose. Its path goes into the TFS_COLLECTION_FILE environment variable, which the link reads
 * and writes through. Most tests call InitializeURI first and then check three things: the integer
 * or string the link returns, the LastError text, and the rows left in the file. Because xUnit
 * builds a fresh instance of the class for each test, the file, the link and the environment
 * variable never carry state from one test to the next.
 */
using System;
using System.IO;
using System.Linq;
using TFSWorkItemLink;
using Xunit;

/// <summary>
/// The jobs of ITFSWorkItemLink32, through TFSWorkItemLink32 as its caller creates it, on a collection file of each test's own
/// </summary>
public class TFSWorkItemLinkTests : IDisposable
{
    private const string Uri = "http://localhost:8080/tfs/DefaultCollection";
    /// <summary>
    /// Work items, the workspace and expected changeset authors for the current user are written
    /// with this name, so that the link's own-user filtering and check-in author match them.
    /// </summary>
    private static readonly string Me = Environment.UserName;

    private readonly string collectionFile = Path.GetTempFileName();
    private readonly ITFSWorkItemLink32 link = new TFSWorkItemLink32();

    static TFSWorkItemLinkTests()
    {
        // Climbs four folders from the test output directory to reach stubs/registry, so a change
        // in output folder depth breaks this path.
        string registry = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "registry");
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.GetFullPath(registry));
    }

    public TFSWorkItemLinkTests()
    {
        // Rows are written with '|' for readability and turned into tabs. The rows that matter
        // are: item 3, which is Closed; item 4, which belongs to ProjectB; workspace Dev, owned by
        // the current user with three pending paths; and changeset 1, which makes the next
        // changeset id 2.
        File.WriteAllLines(collectionFile, new[]
        {
            "project|ProjectA|Task|Bug",
            "project|ProjectB|Bug",
            "workitem|1|ProjectA|Task|Write notes|Active|" + Me,
            "workitem|2|ProjectA|Bug|Crash|Active|alice",
            "workitem|3|ProjectA|Bug|Old|Closed|" + Me,
            "workitem|4|ProjectB|Bug|Totals|New|bob",
            "query|ProjectA|Team Queries|Bugs|SELECT ID FROM WorkItems WHERE [System.TeamProject] = @project AND WorkItemType = 'Bug'",
            "query|ProjectB|Team Queries|Bugs|SELECT ID FROM WorkItems WHERE [System.TeamProject] = @project AND WorkItemType = 'Bug'",
            "workspace|Dev|" + Me + "|$/ProjectA/Schema/tables.sql|$/ProjectA/Schema/views.sql|$/ProjectB/report.sql",
            "changeset|1|alice|First|$/ProjectA/Schema/tables.sql",
        }.Select(row => row.Replace('|', '\t')));
        // The variable is process-wide and is set after the file exists, because the link reads
        // the file as soon as it connects.
        Environment.SetEnvironmentVariable("TFS_COLLECTION_FILE", collectionFile);
    }

    public void Dispose()
    {
        File.Delete(collectionFile);
    }

    private string[] Rows()
    {
        // Turns tabs back into '|' so that expected rows can be written the way they are seeded.
        return File.ReadAllLines(collectionFile).Select(row => row.Replace('\t', '|')).ToArray();
    }

    [Fact]
    public void InitializeURI_ConnectsToTheCollection()
    {
        Assert.Equal(1, link.InitializeURI(Uri));
        Assert.True(link.URLInitialized());
        Assert.Equal(Uri, link.ConnectionURI());
        Assert.Equal("", link.LastError());
        Assert.Equal(new[] { "ID", "Title", "TeamProject", "WorkItemType", "State", "AssignedTo" }, link.WorkItemFields());
    }

    [Fact]
    public void InitializeURI_FailsOnAMalformedUrlOrAMissingCollection()
    {
        Assert.Equal(-1, link.InitializeURI("not a url"));
        Assert.False(link.URLInitialized());
        Assert.Contains("Failed to intiatialize", link.LastError());

        File.Delete(collectionFile);
        Assert.Equal(-1, link.InitializeURI(Uri));
        Assert.Contains("Failed to create", link.LastError());
    }

    [Fact]
    public void GetWorkItems_ListsOpenWorkItemsOfAProjectForAllUsersOrMe()
    {
        link.InitializeURI(Uri);

        // Each item is quoted and holds tab-separated fields in the order ID, Title, TeamProject,
        // WorkItemType, State, AssignedTo, and items are joined by commas. Closed item 3 is left
        // out. With false and "*", only the current user's open item 1 remains.
        Assert.Equal("\"1\tWrite notes\tProjectA\tTask\tActive\t" + Me + "\",\"2\tCrash\tProjectA\tBug\tActive\talice\"", link.GetWorkItems("ProjectA", true));
        Assert.Equal("\"1\tWrite notes\tProjectA\tTask\tActive\t" + Me + "\"", link.GetWorkItems("*", false));
    }

    [Fact]
    public void GetWorkItems_FilterNarrowsTheList()
    {
        link.InitializeURI(Uri);

        Assert.Equal("\"2\tCrash\tProjectA\tBug\tActive\talice\",\"4\tTotals\tProjectB\tBug\tNew\tbob\"", link.GetWorkItems("WorkItemType = 'Bug'"));
        // The comma-joined clauses must all hold. Of the open bugs 2 and 4, only 4 is New.
        Assert.Equal("\"4\tTotals\tProjectB\tBug\tNew\tbob\"", link.GetWorkItems("WorkItemType = 'Bug',(State = 'New' or AssignedTo = 'nobody')"));
    }

    [Fact]
    public void GetWorkItems_RunsAStoredQueryForEachProject()
    {
        link.InitializeURI(Uri);

        // Projects are joined by '|', and each project's stored "Bugs" query runs with @project
        // set to it. Closed item 3 appears here because the query itself sets no state condition.
        Assert.Equal("\"2\tCrash\tProjectA\tBug\tActive\talice\",\"3\tOld\tProjectA\tBug\tClosed\t" + Me + "\",\"4\tTotals\tProjectB\tBug\tNew\tbob\"",
            link.GetWorkItems("ProjectA|ProjectB", "", "Bugs"));

        Assert.Equal("Error retrieving work item list", link.GetWorkItems("ProjectA", "", "Unknown"));
        Assert.StartsWith("Error retrieving work item list : ", link.LastError());
    }

    [Fact]
    public void CheckIn_RecordsTheChangesetItsNotesAndLinks()
    {
        link.InitializeURI(Uri);

        // The two Schema paths become changeset 2. The workspace row keeps only report.sql,
        // "Reviewer=Ann,Ticket=7" becomes two note rows, and work items 1 and 2 each get a link.
        // Skip(8) passes over the project, work item and query rows.
        Assert.Equal(2, link.CheckInRevisionWithWorkItems("$/ProjectA/Schema", "Dev", "", "Schema", "1,2", "Reviewer=Ann,Ticket=7", ""));
        Assert.Equal(new[]
        {
            "workspace|Dev|" + Me + "|$/ProjectB/report.sql",
            "changeset|1|alice|First|$/ProjectA/Schema/tables.sql",
            "changeset|2|" + Me + "|Schema|$/ProjectA/Schema/tables.sql|$/ProjectA/Schema/views.sql",
            "note|2|Reviewer|Ann",
            "note|2|Ticket|7",
            "link|1|vstfs:///VersionControl/Changeset/2",
            "link|2|vstfs:///VersionControl/Changeset/2",
        }, Rows().Skip(8));

        // With an empty work item list, changeset 3 is recorded but gets no link rows.
        Assert.Equal(3, link.CheckInRevisionWithWorkItems("$/ProjectB", "Dev", "", "Report", "", "", ""));
        Assert.Contains("changeset|3|" + Me + "|Report|$/ProjectB/report.sql", Rows());
        Assert.DoesNotContain(Rows(), row => row.EndsWith("Changeset/3"));

        // With an unknown workspace there is nothing to check in, so the call returns 0 rather
        // than a changeset id.
        Assert.Equal(0, link.CheckInRevisionWithWorkItems("$/ProjectB", "Elsewhere", "", "Report", "4", "", ""));
        Assert.Equal("There are no pending changes to check in", link.LastError());
    }

    [Fact]
    public void LinkWorkItemToChangeset_LinksOnceAndOnlyWhatExists()
    {
        link.InitializeURI(Uri);

        // A new link returns 1 and also adds a history row. Repeating it returns 4, and a missing
        // work item or changeset returns -1.
        Assert.Equal(1, link.LinkWorkItemToChangeset(4, 1, false, ""));
        Assert.Contains("link\t4\tvstfs:///VersionControl/Changeset/1", File.ReadAllLines(collectionFile));
        Assert.Contains("history\t4\tAutomatically associated with changeset 1", File.ReadAllLines(collectionFile));

        Assert.Equal(4, link.LinkWorkItemToChangeset(4, 1, false, ""));
        Assert.Equal("Changeset 1 is already associated with WorkItem 4", link.LastError());

        Assert.Equal(-1, link.LinkWorkItemToChangeset(9, 1, false, ""));
        Assert.Equal("WorkItem 9 does not exist.", link.LastError());
        Assert.Equal(-1, link.LinkWorkItemToChangeset(4, 9, false, ""));
        Assert.Equal("ChangeSet 9 does not exist.", link.LastError());
    }

    [Fact]
    public void UnLinkWorkItemFromChangeset_RemovesTheLinkOnce()
    {
        link.InitializeURI(Uri);
        link.LinkWorkItemToChangeset(4, 1, false, "");

        // Unlinking returns 1 and then 4 once the link is gone. Relinking returns 1 again, which
        // shows the row really was removed.
        Assert.Equal(1, link.UnLinkWorkItemFromChangeset(4, 1));
        Assert.DoesNotContain("link|4|vstfs:///VersionControl/Changeset/1", Rows());
        Assert.Equal(4, link.UnLinkWorkItemFromChangeset(4, 1));
        Assert.Equal("Changeset 1 is not associated with WorkItem 4", link.LastError());
        Assert.Equal(1, link.LinkWorkItemToChangeset(4, 1, false, ""));
    }

    [Fact]
    public void NewWorkItem_CreatesAWorkItemInTheFirstProjectOnceConnected()
    {
        // Before InitializeURI there is no connection, so creating a work item fails with -1.
        Assert.Equal(-1, link.NewWorkItem());
        Assert.StartsWith("Error creating work item in TFSWorkitemLink.dll : ", link.LastError());

        link.InitializeURI(Uri);

        // The new item gets id 5, one past the highest existing id of 4. It goes into ProjectA,
        // the first project row, with type Task, state New and no assignee.
        Assert.Equal(5, link.NewWorkItem());
        Assert.EndsWith(",\"5\tNew Work Item\tProjectA\tTask\tNew\t\"", link.GetWorkItems("ProjectA", true));
    }
}
