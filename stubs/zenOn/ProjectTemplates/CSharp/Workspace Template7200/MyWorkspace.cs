namespace WorkspaceAddin
{
    public partial class MyWorkspace
    {
        // Macros: public methods without parameters.
    }
}
