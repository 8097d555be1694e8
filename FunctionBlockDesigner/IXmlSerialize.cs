/*
 * Contract for serializing a whole named instance, or just its body, via XmlArchive.
 */
using TorbeFen;

namespace FunctionBlockDesigner {
	public interface IXmlSerialize {
		void SerializeAll( XmlArchive ar, string strInstance );
		void SerializeBody( XmlArchive ar );
	}
}
