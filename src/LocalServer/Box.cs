using lanlaNix.LocalServer.TableSchemaSpace;
using lanlaNix.LocalServer.IO;


using lanlaNix.ByteCodes;
namespace lanlaNix.LocalServer
{
}
