using Epic.ESignature.Interfaces;
using log4net;
using log4net.Config;
using Topaz;

namespace TopazHD
{
    class NamespaceDoc
    {
    }
}
