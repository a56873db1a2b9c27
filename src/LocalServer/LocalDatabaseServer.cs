using lanlaNix.LocalServer.IO;

using lanlaNix.ByteCodes;
using lanlaNix.LocalServer.TableSchemaSpace;
namespace lanlaNix.LocalServer
{
}
