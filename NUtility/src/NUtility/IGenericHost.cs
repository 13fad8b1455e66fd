/*
 * Host contract: a start call taking four type and name pairs, plus a stop call.
 */
using System;
using System.Windows.Forms;

namespace NUtility
{
    public interface IGenericHost
    {
        void StartHost(Type type, string typeName, Type type2, string typeName2, Type type3, string typeName3, Type type4, string typeName4);

        void StopHost();
    }
}
