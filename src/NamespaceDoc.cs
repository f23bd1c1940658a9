using Epic.ESignature.Interfaces;
using log4net;
using log4net.Config;

namespace TopazHD
{
    class NamespaceDoc
    {
    }
}
