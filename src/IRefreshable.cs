/*
 * Lets any screen be told to reload, with each screen deciding how through its own Refresh.
 */
namespace IxroVio;

/// <summary>
/// Any screen that can be asked to look again - because a pull brought in billing from another counter, or simply because the screen might be showing an old picture.
///
/// Each class writes its own <c>void Refresh()</c>, because no two of them hold state the same way.
/// </summary>
public interface IRefreshable
{
    void Refresh();
}
