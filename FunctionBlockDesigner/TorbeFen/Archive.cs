using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using FunctionBlockDesigner;


namespace TorbeFen {

    /// <summary>
    /// Archive is a class for handling the serialization and de-serialization of all custom objects for file IO.
    /// It has the implementation of simple types primitives: int, unit, short, char, etc.
    /// </summary>
    public class Archive {

      #region Members
        /// <summary>
        /// Fixed at construction and decides whether only the writer or only the reader exists.
        /// </summary>
        private bool m_bIsStoring;      
        private Stream m_stream = null;
      /// <summary>
      /// The next ID to hand out. Writer and reader assign IDs in the same order, so the numbers
      /// agree without writing a table.
      /// </summary>
      protected int m_iTypeID = 0;

      protected BinaryReader m_br = null;
      protected BinaryWriter m_bw = null;

      // TypeIDs are integers assigned to type namess
      protected Dictionary<string, int> m_dictTypeIDsByName = new Dictionary<string, int>();

      // reverse mapping of ids to type names
      protected Dictionary<int, string> m_dictTypeNamesByID = new Dictionary<int, string>();


      /// <summary>
      /// Read&lt;T&gt; resolves stored type names only against this assembly. Types defined
      /// elsewhere cannot be rebuilt.
      /// </summary>
      protected static Assembly s_assembly;

      #endregion

      // types are created from the assembly that holds this class
      static Archive() {
         s_assembly = Assembly.GetExecutingAssembly();
      }

      // delete the default constructor so that we can only use the one we define
      private Archive() { }  
      
      // constructor
      public Archive(Stream stream, bool bStoring) {
         m_bIsStoring = bStoring;
         m_stream = stream;
         // With a null stream, both the reader and the writer stay null, so any Read or Write call
         // throws.
         if (stream != null) {
            if (bStoring) {
               m_bw = new BinaryWriter(m_stream);
            } else {
               m_br = new BinaryReader(m_stream);
            }
         }

      }

      // closes the archive
      public void Close() {
         // This only flushes. The stream stays open and belongs to the caller. A second Close does
         // nothing.
         if( m_stream != null ) {
            m_stream.Flush();
            m_stream = null;
         }
      }
      
      // called when we're storing or reading in a new type name during write or read
      // responsible for storing new type names when necessary
      protected void OnNewType( string strType ) {
         // add this new type to our dictionaries
         m_dictTypeIDsByName.Add( strType, m_iTypeID );
         // Add throws on a duplicate name. The writer only calls this for unseen names. A stream
         // that declares the same name twice with -1 fails to load.
         m_dictTypeNamesByID.Add( m_iTypeID, strType );

         // increment our type ID for next time
         ++m_iTypeID;
      }

      /// <summary>
      /// Layout is a marker byte (0 = null, 1 = object), then an Int32 type ID, or -1 followed by
      /// the type name, then the object's own fields. For example, the first object of a type
      /// writes 1, -1, "Name", and the next object of that type writes 1, 0.
      /// </summary>
      public void Write(ISerialize obj) {
      
         if( obj == null ) {
            // store day that finishes this type
            m_bw.Write( (byte)0 );

         } else {
            // store day that tells we have another object
            m_bw.Write( (byte)1 );

            // get the type of the object
            Type type = obj.GetType();
            // The full type name is stored, so renaming or moving a type breaks loading of older
            // files.
            String strType = type.ToString();

            // write the type of the object
            int iID;
            if( m_dictTypeIDsByName.ContainsKey( strType ) ) {
              
               // we've already serialized out this type, so store it's ID
               iID = m_dictTypeIDsByName[strType];
               m_bw.Write( iID );

            } else {

               // store that this is a brand new type
               iID = -1;       // -1 = new type, must store name
               m_bw.Write( iID );

               // store the name of this type during the write
               m_bw.Write( strType );

               // The type is registered before obj.Serialize, so nested objects of new types take
               // later IDs in the same order the reader will see them.
               OnNewType( strType );
            }
         
            obj.Serialize( this );
         }
      }

      public T Read<T>() where T : ISerialize {

         T obj = default(T);

         // check if we should stop reading or not
         byte ID = m_br.ReadByte();

         // Only 0 and 1 are valid markers. Any other byte means the stream is out of step.
         if (ID > 1 )
            throw new ArchiveException();     // unkown type found

         // check if we're done or not
         if (ID != 0) {

            // we're not null, so read in the type
            int iID = 0;
            iID = m_br.ReadInt32();

            string strType;
            if ( -1 == iID ) {

               // this is a new type, read it in and store it's name
               strType = m_br.ReadString();

               // This must run before Serialize for the same ID-ordering reason as on the write
               // side.
               OnNewType( strType );

            } else {

               // attempt to find the type in our dictionay
               try {
                  // An ID that was never declared earlier in this stream is an error.
                  strType = m_dictTypeNamesByID[iID];
               } catch (KeyNotFoundException) {
                  throw new ArchiveException();
               }
            }

            // the stored type must exist in the assembly and be compatible with the requested type
            Type type = s_assembly.GetType( strType );
            // Rejects names that are unknown, abstract, or not assignable to T before any instance
            // is created.
            if ( type == null || type.IsAbstract || !typeof(T).IsAssignableFrom( type ) )
               throw new ArchiveException();

            // construct a new instance with the type from the dictionary
            obj = (T)s_assembly.CreateInstance( strType );

            // deserialize this object       
            obj.Serialize( this );
         }

         // Returns default(T), which is null for reference types, when the marker was 0.
         return obj;
      }


      /// <summary>
      /// Fills an instance the caller already has. The type header is still consumed so that IDs
      /// stay in step. On a 0 marker, value is left unchanged.
      /// </summary>
      public void Read<T>( ref T value ) where T : ISerialize {

         // check if we should stop reading or not
         byte ID = m_br.ReadByte();

         if ( ID > 1 )
            throw new ArchiveException();     // unkown type found

         // check if we're done or not
         if (ID != 0) {

            // we're not null, so read in the type
            int iID = 0;
            iID = m_br.ReadInt32();

            string strType;
            if ( -1 == iID ) {

               // this is a new type, read it in and store it's name
               strType = m_br.ReadString();

               OnNewType( strType );

            } else {

               // attempt to find the type in our dictionay
               try {
                  strType = m_dictTypeNamesByID[iID];
               } catch (KeyNotFoundException) {
                  throw new ArchiveException();
               }
            }

            // deserialize into the existing instance
            value.Serialize( this );
         }
      }

      public Program ArchiveProg { get; set; }

      public ComplexFunctionBlock ArchiveCFB { get; set; }

      /// <summary>
      /// Uses its own 0/1 marker so that null and empty strings round-trip differently.
      /// </summary>
      public void Write(string str) {

         // check if we have any work to do - string could be null
         if( str != null ) {
            // store that there's another string here and write it out
            m_bw.Write( (byte)1 );
            // BinaryWriter adds a length prefix here, and ReadString reads it back.
            m_bw.Write( str );

         } else {

            // store that there's another null string here
            m_bw.Write( (byte)0 );

         }
      }


      public string ReadString() {

         // create a string for the answer
         string strAnswer = null;

         // read in what's next
         Byte ID = m_br.ReadByte();

         if( ID > 1 )
            throw new ArchiveException();

         if( ID != 0 ) {
            strAnswer = m_br.ReadString();
         }

         return strAnswer;
      }

      public void Write(short i) {
         m_bw.Write( i );
      }

      public short ReadInt16() {
         return m_br.ReadInt16();
      }

      public void Write(int i) {
         m_bw.Write( i );
      }

      public int ReadInt32() {
         return m_br.ReadInt32();
      }

      public void Write(long i) {
         m_bw.Write( i );
      }      
      
      public long ReadInt64() {
         return m_br.ReadInt64();
      }


      public void Write(ushort u) {
         m_bw.Write( u );
      }

      public ushort ReadUInt16() {
         return m_br.ReadUInt16();
      }

      public void Write(uint u) {
         m_bw.Write( u );
      }

      public uint ReadUInt32() {
         return m_br.ReadUInt32();
      }

      public void Write(ulong u) {
         m_bw.Write( u );
      }

      public ulong ReadUInt64() {
         return m_br.ReadUInt64();
      }

      public void Write(float f) {
         m_bw.Write( f );
      }

      public float ReadFloat() {
         return m_br.ReadSingle();
      }

      public void Write(double d) {
         m_bw.Write( d );
      }

      public double ReadDouble() {
         return m_br.ReadDouble();
      }

      public void Write(decimal d) {
         m_bw.Write( d );
      }

      public decimal ReadDecimal() {
         return m_br.ReadDecimal();
      }

      public void Write(bool b) {
         m_bw.Write( b );
      }

      public bool ReadBool() {
         return m_br.ReadBoolean();
      }

      public void Write(byte b) {
         m_bw.Write( b );
      }

      public byte ReadByte() {
         return m_br.ReadByte();
      }

      /// <summary>
      /// No length is written. The reader must pass the same count to ReadBytes.
      /// </summary>
      public void Write(byte[] aBytes) {
         m_bw.Write( aBytes );
      }

      public byte [] ReadBytes(int iCount) {
         return m_br.ReadBytes( iCount );
      }

      public void Write(sbyte b) {
         m_bw.Write( b );
      }

      public sbyte ReadSByte() {
         return m_br.ReadSByte();
      }

      public void Write(char ch) {
         m_bw.Write( ch );
      }

      public char ReadChar() {
         return m_br.ReadChar();
      }

      /// <summary>
      /// No length is written. The reader must pass the same count to ReadChars.
      /// </summary>
      public void Write(char[] aChars) {
         m_bw.Write( aChars );
      }

      public char [] ReadChars(int iCount) {
         return m_br.ReadChars( iCount );
      }

      public void Write(byte[] buffer, int index, int iCount) {
         m_bw.Write( buffer, index, iCount );
      } 
      
 
      /// <summary>
      /// Returns how many bytes were actually read, which can be fewer than iCount at the end of
      /// the stream.
      /// </summary>
      public int Read(byte[] buffer, int index, int iCount) {
         return m_br.Read( buffer, index, iCount );
      }

      public void Write(char[] buffer, int index, int iCount) {
         m_bw.Write( buffer, index, iCount );
      }

      public int Read(char[] buffer, int index, int iCount) {
         return m_br.Read( buffer, index, iCount );
      }

      [Conditional( "DEBUG" )]
      protected virtual void AssertValid() {
         if( m_bIsStoring ) {

         } else {
         }
      }

      [Conditional( "DEBUG" )]
      public static void AssertValid(Archive archive) {
      }

      public bool IsStoring {
         get {
            return m_bIsStoring;
         }
      }

      public bool IsLoading {
         get {
            return !m_bIsStoring;
         }
      }

      public Stream Stream {
         get {
            return m_stream;
         }
      }
   }
}
