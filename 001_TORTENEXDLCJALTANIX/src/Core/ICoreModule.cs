/*
 * Disposable module contract exposing an Id and a Start method that receives a CoreLog.
 */
using System;
namespace TORTENEX.DLC.JALTANIX.Core;
public interface ICoreModule : IDisposable { string Id { get; } void Start(CoreLog log); }
