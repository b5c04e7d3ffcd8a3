using System;
using System.Reflection;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    internal static class RevitCompatibility
    {
        public static long ObterValorId(ElementId id)
        {
            return BelravelElementIdCompatibilidadeEletrodutos.ObterValor(id);
        }

        public static ElementId CriarElementId(long valor)
        {
            try
            {
                // Same reasoning as ObterValor: the 64-bit constructor exists only in newer API
                // versions, the 32-bit one only in older ones.
                ConstructorInfo ctorLong = typeof(ElementId).GetConstructor(new[] { typeof(long) });

                if (ctorLong != null)
                    return (ElementId)ctorLong.Invoke(new object[] { valor });

                ConstructorInfo ctorInt = typeof(ElementId).GetConstructor(new[] { typeof(int) });

                if (ctorInt != null && valor <= int.MaxValue)
                    return (ElementId)ctorInt.Invoke(new object[] { (int)valor });
            }
            catch
            {
            }

            return ElementId.InvalidElementId;
        }
    }
}
