// Stand-in for Unity's UnityEngine.AndroidJavaClass (engine core), written for this project. There is no
// Java runtime here.
using System;

namespace UnityEngine
{
    public class AndroidJavaClass : IDisposable
    {
        public AndroidJavaClass(string className) => throw new NotSupportedException("No Android runtime.");

        public T GetStatic<T>(string fieldName) => throw new NotSupportedException("No Android runtime.");

        public void Dispose()
        {
        }
    }
}
