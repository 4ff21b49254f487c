/*
 * Contract for adding IHPDevice objects to a UDP listener and removing them.
 */
namespace CyvoNex
{
	public interface IUdpListener
	{
		void RegisterUdpListener(IHPDevice device);
		bool IsListening { get; }
		void UnregisterUdpListener(IHPDevice device);
	}
}
