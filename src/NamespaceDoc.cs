/*
 * Declares TopazHD's NamespaceDoc class, which has no members.
 */
namespace TopazHD
{
    class NamespaceDoc
    {
    }
}
