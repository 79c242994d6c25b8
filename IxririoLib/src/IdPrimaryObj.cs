/*
 * Base class whose identity, hash and text form all come from the numeric id.
 */
using System;
namespace Ixririo.Lib
{
    /// <summary>
    /// 主キー==long==getId のオブジェクトの基本クラス
    /// </summary>
    [Serializable]
    public class IdPrimaryObj
    {
        public long id;

        public override string ToString()
        {
            // Gives the runtime class name and id, such as "Foo[5]".
            return this.GetType().Name + "[" + id + "]";
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        /// <summary>
        /// Any IdPrimaryObj with the same id is equal, even an instance of a different subclass.
        /// This matches GetHashCode, which uses only id.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (!(obj is IdPrimaryObj)) return false;
            return id.Equals(((IdPrimaryObj)obj).id);
        }
    }
}
