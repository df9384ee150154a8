/*
 * Contract for handing an action to an implementation that runs it.
 */
namespace CydaNo.App.Common;

public interface IUiDispatcher
{
    void Post(Action action);
}
