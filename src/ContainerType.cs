/*
 * Lists three container choices: None, Llb and PackedLibrary.
 */
namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public enum ContainerType
    {
        None,
        Llb,
        PackedLibrary
    }
}
