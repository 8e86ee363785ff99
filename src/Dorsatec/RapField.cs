namespace Dorsatec
{
}
