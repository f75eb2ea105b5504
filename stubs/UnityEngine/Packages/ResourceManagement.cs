// Stand-in for Unity's Addressables and Resource Manager packages: operation handles that complete at once.
using System;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(TObject result, AsyncOperationStatus status, Exception exception) { Result = result; Status = status; OperationException = exception; }
        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }
        public Exception OperationException { get; }
        public bool IsDone => Status != AsyncOperationStatus.None;
        /// <summary>
        /// IsValid here only says whether the handle holds a finished result, so a default handle
        /// is invalid; the package checks that the handle still points to a live operation.
        /// </summary>
        public bool IsValid() => IsDone;
        public event Action<AsyncOperationHandle<TObject>> Completed { add { if (IsDone) value?.Invoke(this); } remove { } }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.Result, handle.Status, handle.OperationException);
    }

    public struct AsyncOperationHandle
    {
        internal AsyncOperationHandle(object result, AsyncOperationStatus status, Exception exception) { Result = result; Status = status; OperationException = exception; }
        public object Result { get; }
        public AsyncOperationStatus Status { get; }
        public Exception OperationException { get; }
        public bool IsDone => Status != AsyncOperationStatus.None;
        public bool IsValid() => IsDone;
    }
}

namespace UnityEngine.ResourceManagement
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public class ResourceManager
    {
        public AsyncOperationHandle<TObject> CreateCompletedOperation<TObject>(TObject result, string errorMsg) =>
            new AsyncOperationHandle<TObject>(result, string.IsNullOrEmpty(errorMsg) ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed, string.IsNullOrEmpty(errorMsg) ? null : new Exception(errorMsg));
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement;

    public static class Addressables
    {
        public static ResourceManager ResourceManager { get; } = new ResourceManager();
    }
}
