namespace Qualevex.Utilities
{
    /// <summary>
    /// InterfaceClient provides an attachment point on top of a
    /// component interface that has been created to send commands
    /// to the component.
    /// </summary>
    public class InterfaceClient:ComponentInterface
    {
        /// <summary>
        /// Create a client and attach to the interface name specified.  Client
        /// cannot subsequently detach and attach to an interface.
        /// </summary>
        /// <param name="name"></param>
        public InterfaceClient(string name)
            : base(name)
        {
        }        

        /// <summary>
        /// Create a client, but do not attach to any interface.
        /// </summary>
        public InterfaceClient()
        {
        }
    }
}
