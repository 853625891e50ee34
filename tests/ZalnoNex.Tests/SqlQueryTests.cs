/*
 * Runs SQL-like queries over JSON files named in single quotes and compares the resulting
 * matrices. The constructor writes a users file and an orders file into a new folder and makes it
 * the working directory, so the quoted names resolve there. The tests cover joins over the cross
 * product of files, WHERE conditions against constants and other columns, and select items such as
 * concat, group_concat, distinct, *, literals, arithmetic and a correlated subquery. They also
 * cover the warning when a subquery gives more than one row and the messages for bad queries.
 */
using ZalnoNex;
using Xunit;
using static ZalnoNex.JsonToCSVConverter;

public class SqlQueryTests : IDisposable
{
    private readonly string workingDirectory = Directory.GetCurrentDirectory();

    public SqlQueryTests()
    {
        var folder = TestFiles.NewFolder();
        TestFiles.Write(folder, "users.json", "[{\"id\":1,\"name\":\"Ann\",\"city\":\"Oslo\"},{\"id\":2,\"name\":\"Bob\",\"city\":\"Rome\"},{\"id\":3,\"name\":\"Cy\",\"city\":\"Oslo\"}]");
        TestFiles.Write(folder, "orders.json", "[{\"order\":10,\"user\":1,\"item\":\"pen\"},{\"order\":11,\"user\":1,\"item\":\"ink\"},{\"order\":12,\"user\":2,\"item\":\"cup\"}]");
        Directory.SetCurrentDirectory(folder);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(workingDirectory);
    }

    private static string Run(string sql)
    {
        // The empty string is the text that Execute puts in front of any warning.
        return TestFiles.Rows(new SQLQuery(new SettingValues(), new SQLTask { SQL = sql }).Execute(string.Empty));
    }

    [Fact]
    public void SelectJoinsTwoJSONFiles()
    {
        // The comma join pairs each user with each order, and the WHERE keeps the matches in
        // users-then-orders order.
        Assert.Equal("name,item/Ann,pen/Ann,ink/Bob,cup", Run("select u.name, o.item from 'users.json' u, 'orders.json' o where u.id = o.user"));
    }

    [Fact]
    public void WhereFiltersRowsByConstants()
    {
        Assert.Equal("name/Ann/Cy", Run("select u.name from 'users.json' u where u.city = 'Oslo'"));
        // Keywords may be upper case, and a constant may stand on the left of a comparison.
        Assert.Equal("name/Bob", Run("SELECT name FROM 'users.json' WHERE city != 'Oslo' AND 1 < id"));
        // Only orders 11 and 12 pass, and both give 10: 11 - 1 and 12 - 2.
        Assert.Equal("d/10/10", Run("select o.order - o.user as d from 'orders.json' o where o.order > 10"));
    }

    [Fact]
    public void WhereComparesColumnsOfJoinedFiles()
    {
        Assert.Equal("name,item/Ann,cup", Run("select u.name, o.item from 'users.json' u, 'orders.json' o where u.id < o.user"));
        // Every pair except the matching ones is kept, with users as the outer loop.
        Assert.Equal("name,item/Ann,cup/Bob,pen/Bob,ink/Cy,pen/Cy,ink/Cy,cup", Run("select u.name, o.item from 'users.json' u, 'orders.json' o where u.id <> o.user"));
    }

    [Fact]
    public void SelectItemsShapeTheResult()
    {
        Assert.Equal("label/Ann-Oslo/Bob-Rome/Cy-Oslo", Run("select concat(u.name, '-', u.city) as label from 'users.json' u"));
        // With no GROUP BY, all rows fold into one value joined by the given separator.
        Assert.Equal("names/Ann;Bob;Cy", Run("select group_concat(name, ';') as names from 'users.json'"));
        Assert.Equal("city/Oslo/Rome", Run("select distinct city from 'users.json'"));
        Assert.Equal("id,name,city/1,Ann,Oslo/2,Bob,Rome/3,Cy,Oslo", Run("select * from 'users.json'"));
        Assert.Equal("kind,name/user,Ann", Run("select 'user' as kind, name from 'users.json' where id = 1"));
    }

    [Fact]
    public void SubqueryGivesOneValuePerRow()
    {
        var sql = "select u.name, (select group_concat(o.item, '+') from 'orders.json' o where o.user = u.id) as items from 'users.json' u";
        var query = new SQLQuery(new SettingValues(), new SQLTask { SQL = sql });

        // The subquery runs once for each user. Cy has no orders, so the value is empty.
        Assert.Equal("name,items/Ann,pen+ink/Bob,cup/Cy,", TestFiles.Rows(query.Execute(string.Empty)));
        var parameter = query.SelectFields[1].SubQuery.SubQueryParameters.Single();
        // The subquery's parameter is bound to the outer table's id column.
        Assert.Equal("u.id", parameter.ReferenceField.Table.Alias + "." + parameter.ReferenceField.Name);
    }

    [Fact]
    public void SubqueryTakingTheFirstOfSeveralRowsWarns()
    {
        var query = new SQLQuery(new SettingValues(), new SQLTask { SQL = "select item from 'orders.json' where user = 1" });
        query.Execute("earlier. ");

        // Only the first of the two rows is used.
        Assert.Equal("pen", query.SubQuerySingleValue());
        // The warning starts with the text given to Execute, and the count of rows follows.
        Assert.StartsWith("earlier. A subquery gave 2 rows", query.WarningMessage);
    }

    [Theory]
    [InlineData("select nope from 'users.json'", "Column not found")]
    [InlineData("select name", "Could not parse the query: expected FROM at the end")]
    [InlineData("select name from users.json", "Could not parse the query: expected a file name in single quotes at 'users.json'")]
    [InlineData("select name from 'missing.json'", "missing.json")]
    public void BadQueriesEndInAnExceptionThatSaysWhy(string sql, string message)
    {
        Assert.Contains(message, Assert.ThrowsAny<Exception>(() => Run(sql)).Message);
    }
}
