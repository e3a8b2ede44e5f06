namespace Alsaren.DataManager.Process.Cine
{
}
