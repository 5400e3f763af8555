using System.IO;

namespace Lorralor.Assemble.Model.Serializer
{
	/// <summary>
	/// An object that writes itself to a stream (a version byte, then its fields) and reads
	/// itself back in the same order.
	/// </summary>
	public interface ISerializeMfc
	{
		void Serialize(SerializeMfc serializer, Stream stream);

		void DeSerialize(SerializeMfc serializer, Stream stream);
	}

	/// <summary>
	/// A list whose items SerializeMfc writes after their count; Create makes the items to read
	/// into.
	/// </summary>
	public interface ISerializableList
	{
		void Create(int iCount);

		System.Array Array { get; }
	}
}
