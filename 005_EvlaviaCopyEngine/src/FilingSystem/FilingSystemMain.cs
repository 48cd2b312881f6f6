namespace Evlavia.CopyEngine.FilingSystem
{
}
