namespace ProjectAddin
{
    public partial class ThisProject
    {
        // Macros: public methods without parameters.
    }
}
