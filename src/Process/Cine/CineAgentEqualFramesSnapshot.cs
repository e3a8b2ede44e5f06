using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Process.Cine
{
}
