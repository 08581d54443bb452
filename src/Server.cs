using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Parse;
using System;

namespace ParseModule
{
    /// <summary>
    /// Calls the server's cloud functions through Parse and hands each result back on the main
    /// thread, from a coroutine of the Server component in the scene.
    /// </summary>
    public class Server : MonoBehaviour
    {
        private static Server _instance;
        private static Server Instance
        {
            get { return _instance ?? (_instance = FindObjectOfType<Server>()); }
        }

        /// <summary>
        /// A failed call gives isSuccessful false and an empty payload, never null.
        /// </summary>
        public class CloudResult<T>
        {
            public bool isSuccessful;
            public List<T> payload;
        }

        public static void CloudCall<T>(string functionName, IDictionary<string, object> parameters, Action<CloudResult<T>> callback)
        {
            if (Log.Validate(Log.Type.Server, Log.Verbosity.Entry))
                Debug.Log("Server - CloudCall : " + functionName);
            Instance.StartCoroutine(WaitForCall(functionName, ParseCloud.CallFunctionAsync<List<T>>(functionName, parameters), callback));
        }

        private static IEnumerator WaitForCall<T>(string functionName, Task<List<T>> call, Action<CloudResult<T>> callback)
        {
            while (!call.IsCompleted)
                yield return null;

            bool isSuccessful = call.Status == TaskStatus.RanToCompletion;
            if (!isSuccessful && Log.Validate(Log.Type.Server, Log.Verbosity.Error))
                Debug.LogError("Server - CloudCall Error : " + functionName + " - " + (call.Exception == null ? "canceled" : call.Exception.GetBaseException().Message));
            callback(new CloudResult<T> { isSuccessful = isSuccessful, payload = isSuccessful ? call.Result : new List<T>() });
        }
    }
}
