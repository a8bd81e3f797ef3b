/*
 * Gives the marshallers the Logi broker that builds stubs, proxies and instances.
 */
namespace Ixvera.IFace.Logi
{
  public interface IInterfaceBrokers
  {
    InterfaceBroker Logi { get; }
  }
}
