namespace TopoSuite.Services;

public static partial class DatabaseService
{
}
