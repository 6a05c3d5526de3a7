// PLACEHOLDER (issue 3)
namespace CloudServer;
public static class Program
{
    public static void Main(string[] args) { }
}
