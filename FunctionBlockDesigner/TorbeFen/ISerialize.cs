namespace TorbeFen {
   // ISerialize is an interface for all classes that wish to serialize themselves to a persisted store
   public interface ISerialize {
      /// <summary>
      /// The same method is used for both saving and loading. Implementations check ar.IsStoring
      /// and must read fields in the order they write them.
      /// </summary>
      void Serialize(Archive ar);
   }
}
