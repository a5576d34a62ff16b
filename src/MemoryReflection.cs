/*
 * Extension methods on Vehicle read its non-public MemoryAddress property through reflection, then
 * read one byte at a fixed offset from that address.
 */
using System.Reflection;
using GTA;

public static class MemoryReflection
{
	public static int MemoryAddress(this Vehicle vehicle)
	{
		PropertyInfo memoryAddressProperty = typeof(Vehicle).GetProperty("MemoryAddress", BindingFlags.Instance | BindingFlags.NonPublic);

		// Yields 0 when the property cannot be found.
		if (memoryAddressProperty == null)
			return 0;
				
		return (int)memoryAddressProperty.GetValue(vehicle, null);
	}

	public static unsafe int RadioStation(this Vehicle vehicle)
	{
		// Addresses not above Ambiance.BaseAddress return 0xFF without being dereferenced.
		if( vehicle.MemoryAddress() <= Ambiance.BaseAddress)
			return 0xFF;

		byte station = *(byte*)(vehicle.MemoryAddress() + 3424);
		return station;

	}
	
}
