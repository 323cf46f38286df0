namespace CfpTests;

/// <summary>
/// A content root of its own, inside a temporary folder, since the program writes its settings
/// files one folder above the content root.
/// </summary>
internal static class TestContentRoot
{
    public static string Create()
    {
        var root = Path.Combine(Directory.CreateTempSubdirectory("cfp").FullName, "content");
        Directory.CreateDirectory(root);
        return root;
    }
}
