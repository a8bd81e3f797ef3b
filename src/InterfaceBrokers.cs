/*
 * Provides a single InterfaceBroker, created in the constructor, which the marshallers, proxies
 * and stubs reach as brokers.Logi.
 */
namespace Ixvera.IFace.Logi {
  using Ixvera.Proglibs.Dus;
  using Ixvera.Proglibs.Ipc2;
  #region [policy]
  #endregion [policy]
  public class InterfaceBrokers : IInterfaceBrokers
  {
    public InterfaceBrokers() {
      Logi = new InterfaceBroker();
    }
  
    public InterfaceBroker Logi { get; }
  }
}
