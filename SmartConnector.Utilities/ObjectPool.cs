/*
 * Keeps reusable instances of T in a ConcurrentBag, handing out a stored instance when one is free
 * and otherwise a new one from the factory. Callers take instances with GetObject and return them
 * with PutObject; only returned items are held, so Dispose and the finalizer dispose just those.
 * After release the bag is null and the pool cannot be used again.
 */
using SxL.Common;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace SmartConnector.Utilities
{
    public class ObjectPool<T>
        : IDisposable
    {
        private ConcurrentBag<T> _objects;
        private readonly Func<T> _objectGenerator;

        public ObjectPool(Func<T> objectGenerator)
        {
            _objects = new ConcurrentBag<T>();
            _objectGenerator = objectGenerator ?? throw new ArgumentNullException(nameof(objectGenerator));
        }

        // Finalizer aka: Destructor
        ~ObjectPool()
        {
            ReleaseUnmanagedResources();
        }

        public T GetObject()
        {
            // ConcurrentBag gives no order guarantee, so any stored instance may come back.
            if (_objects.TryTake(out T item))
            {
                Logger.LogTrace("EwsItemManager", "ObjectPool", $"Getting an existing instance of a {typeof(T).Name} from the object pool. {_objects.Count} {typeof(T).Name} in the object pool.");
                return item;
            }

            Logger.LogTrace("EwsItemManager", "ObjectPool", $"Creating a new instance of {typeof(T).Name} for the object pool.");
            // A new instance is not tracked by the pool until it is put back.
            return _objectGenerator();
        }

        public void PutObject(T item)
        {
            Logger.LogTrace("EwsItemManager", "ObjectPool", $"Putting back an instance of a {typeof(T).Name} into the object pool. {_objects.Count} {typeof(T).Name} in the object pool.");
            // Nothing limits the count or rejects duplicates, so an item put back twice can be
            // handed out twice.
            _objects.Add(item);
        }

        public void Dispose()
        {
            ReleaseUnmanagedResources();
        }

        /// <summary>
        /// Runs from both Dispose and the finalizer; the first run sets _objects to null, so any
        /// later run returns at the first check.
        /// </summary>
        private void ReleaseUnmanagedResources()
        {
            try
            {
                Logger.LogTrace("EwsItemManager", "ObjectPool", $"EwsItemManager Object Pool ReleaseUnmanagedResources was called.");

                if (_objects == null || !_objects.Any())
                {
                    _objects = null;
                    return;
                }


                // Drains the bag, disposing each item that implements IDisposable and only logging
                // the others.
                while (_objects.TryTake(out T item))
                {
                    if (item is IDisposable disposableItem)
                    {
                        Logger.LogTrace("EwsItemManager", "ObjectPool", $"Disposal of instance of {typeof(T).Name}. {_objects.Count} {typeof(T).Name} in the object pool.");
                        disposableItem.Dispose();
                    }
                    else
                    {
                        Logger.LogTrace("EwsItemManager", "ObjectPool", $"Using {item.GetType().Name}. {_objects.Count} {typeof(T).Name} in the object pool.");
                    }
                }

                _objects = null;
            }
            catch (Exception ex)
            {
                Logger.LogError("EwsItemManager", "ObjectPool", ex.ToJSON()); // Don't throw as it might bury the original exception
            }
        }
    }
}
