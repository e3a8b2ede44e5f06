namespace Alsaren.DataManager.UpdateFlags
{
}
