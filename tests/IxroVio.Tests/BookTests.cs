using IxroVio.Data;
using Xunit;

namespace IxroVio.Tests;

public class BookTests
{
    [Fact]
    public void NewBookOpensWithTheSchema()
    {
        using var db = AppDatabase.OpenInMemory();
        Assert.Equal(0, db.RecordCount());
    }
}
