using System;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters;
using NUtility;

namespace LandaRia
{
    /// <summary>
    /// Remoting endpoint: deriving from MarshalByRefObject means remote callers hold a proxy and
    /// every call runs in this process. Each method only forwards to the ControllerForm singleton,
    /// so behaviour and return values are whatever that form decides.
    /// </summary>
    public class ClientControlRemote : MarshalByRefObject, IClientControl
    {
        public bool ClientKeyPress(System.Windows.Forms.Keys key)
        {
            return (ControllerForm.GetInstance().ClientKeyPress(key));
        }
        
        public bool ClientClick(System.Drawing.Point point)
        {
            return (ControllerForm.GetInstance().ClientClick(point));
        }
        
        public bool ClientDblClick(System.Drawing.Point point)
        {
            return (ControllerForm.GetInstance().ClientDblClick(point));
        }
        
        public string ClientGetActivity(string format)
        {
            return (ControllerForm.GetInstance().ClientGetActivity(format));
        }
        
        /// <summary>
        /// The screenshot travels back to the caller as a byte array, since a byte array can be
        /// serialized across the remoting boundary.
        /// </summary>
        public byte[] ClientGetScreenImage()
        {
            return ControllerForm.GetInstance().ClientGetScreenImage();
        }

		/// <summary>
		/// Touch events are forwarded one by one, so the caller is responsible for sending down,
		/// move and up in that order.
		/// </summary>
		public bool ClientTouchDown(System.Drawing.Point point)
		{
			return (ControllerForm.GetInstance().ClientTouchDown(point));
		}

		public bool ClientTouchMove(System.Drawing.Point point)
		{
			return (ControllerForm.GetInstance().ClientTouchMove(point));
		}

		public bool ClientTouchUp(System.Drawing.Point point)
		{
			return (ControllerForm.GetInstance().ClientTouchUp(point));
		}

		public bool ClientSwipe(string swipe)
		{
			return (ControllerForm.GetInstance().ClientSwipe(swipe));
		}
    }
}
