/*
 * Two navigation phases with fixed values, Started before Completed.
 */
namespace AlnoTro.Services;

public enum NavigationState
{
    Started = 0,
    Completed = 1
}
