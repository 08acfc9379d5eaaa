/*
 * Reconciles objects and keyed collections by reflection, matching public properties by name.
 * CopyPropertyValues copies values from one object to another, and HasChanged reports whether any
 * of them differ. Both skip read-only destination properties, honour an optional whitelist and
 * bypass list, and test for a difference with a null-aware Equals check. MergeUpdateFields edits
 * an ObservableCollection in place so it holds the same keys in the same order as a new sequence,
 * merging values into the items it keeps. WhatsChanged leaves both inputs alone and only fills
 * caller-supplied added, removed and changed lists. Both collection methods read keys with
 * GetPropertyByName and build key-to-item dictionaries first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Collections;


namespace MyMediaEchoService
{
    public static class MergeUpdate
    {
        /// <summary>
        /// Inserts the key or overwrites its value, so a repeated key replaces the entry instead of
        /// making Dictionary.Add throw.
        /// </summary>
        public static void AddUpdate(this Dictionary<string, object> dic, string key, object obj)
        {
            if (dic.ContainsKey(key))
                dic[key] = obj;
            else
                dic.Add(key, obj);
        }

        /// <summary>
        /// Copies property values from source to destination
        /// </summary>
        public static void MergeFrom(this object destination, object source)
        {
            CopyPropertyValues(source, destination, null, null);
        }

        /// <summary>
        /// properties is a whitelist of names to copy; null means every matching property.
        /// </summary>
        public static void MergeFrom(this object destination, object source, string[] properties)
        {
            CopyPropertyValues(source, destination, properties, null);
        }

        /// <summary>
        /// Names in bypassproperties are skipped even when whitelisted; null skips none.
        /// </summary>
        public static void MergeFrom(this object destination, object source, string[] properties, string[] bypassproperties)
        {
            CopyPropertyValues(source, destination, properties, bypassproperties);
        }

        /// <summary>
        /// Copies property values from source to destination
        /// </summary>
        public static void CopyPropertyValues(object source, object destination, string[] properties, string[] bypassproperties)
        {
            // Destination properties are read once and scanned for each source property. A match
            // needs the same name and a setter, so read-only destination properties are never
            // written.
            var destinationProps = destination.GetType().GetProperties();

            foreach (PropertyInfo sourceProp in source.GetType().GetProperties())
            {
                foreach (PropertyInfo destProp in destinationProps)
                {
                    if (destProp.Name == sourceProp.Name && destProp.CanWrite)
                    {
                        if (properties == null || properties.Contains(sourceProp.Name))
                        {
                            if (bypassproperties == null || !bypassproperties.Contains(sourceProp.Name))
                            {
                                // Copies only when the values differ: one is null and the other is
                                // not, or both are non-null and the destination value's Equals
                                // returns false. For example, destination Title "A" and source
                                // Title "B" copies "B". When both are null or both are equal, no
                                // setter runs.
                                if ((destProp.GetValue(destination, null) == null && sourceProp.GetValue(source, null) != null) ||
                                  (destProp.GetValue(destination, null) != null && sourceProp.GetValue(source, null) == null) ||
                                  ((destProp.GetValue(destination, null) != null && sourceProp.GetValue(source, null) != null &&
                                  !destProp.GetValue(destination, null).Equals(sourceProp.GetValue(source, null)))))
                                {
                                    destProp.SetValue(destination, sourceProp.GetValue(source, new object[] { }), new object[] { });
                                    // Ends the destination scan once this source property has been
                                    // copied; when nothing was copied, the scan goes on.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Determines whether any property value differs between source and destination
        /// </summary>
        public static bool HasChanged(this object source, object destination, string[] properties, string[] bypassproperties)
        {
            // Applies the same name, setter, whitelist, bypass and difference tests as
            // CopyPropertyValues, but returns true at the first differing property instead of
            // copying. Each property is looked up on destination by the source property's name, so
            // destination is expected to expose every public property name of source.
            foreach (PropertyInfo sourceProp in source.GetType().GetProperties())
            {
                PropertyInfo destProp = destination.GetType().GetProperty(sourceProp.Name);

                if (destProp.Name == sourceProp.Name && destProp.CanWrite)
                {
                    if (properties == null || properties.Contains(sourceProp.Name))
                    {
                        if (bypassproperties == null || !bypassproperties.Contains(sourceProp.Name))
                        {
                            if ((destProp.GetValue(destination, null) == null && sourceProp.GetValue(source, null) != null) ||
                              (destProp.GetValue(destination, null) != null && sourceProp.GetValue(source, null) == null) ||
                              ((destProp.GetValue(destination, null) != null && sourceProp.GetValue(source, null) != null &&
                              !destProp.GetValue(destination, null).Equals(sourceProp.GetValue(source, null)))))
                            {
                                return true; 
                            }
                        }
                    }
                }
            }
            // Reached when no filtered writable property differs, including when source has no
            // public properties.
            return false;
        }

        /// <summary>
        /// Reflect by property name
        /// </summary>
        public static object GetPropertyByName(this object obj, string propertyName)
        {
            var type = obj.GetType();

            // Returns null both when the property does not exist and when its value is null, so
            // callers cannot tell these cases apart.
            PropertyInfo info = type.GetProperty(propertyName);

            if (info == null)
                return null;

            return info.GetValue(obj, null);
        }

        public static void MergeUpdateFields<T>(this ObservableCollection<T> oldCollection, IEnumerable<T> newCollection, string UniqueKeyProperty)
        {
            // Builds key-to-item maps for both sides. Dictionary.Add throws on a repeated key or a
            // null key, and a missing key property also yields null. These loops run before the
            // try block, so such failures are not logged here.
            Dictionary<object, T> dictOld = new Dictionary<object, T>();
            Dictionary<object, T> dictNew = new Dictionary<object, T>();

            foreach (var item in oldCollection)
            {
                dictOld.Add(item.GetPropertyByName(UniqueKeyProperty), item);
            }
            foreach (var item in newCollection)
            {
                dictNew.Add(item.GetPropertyByName(UniqueKeyProperty), item);
            }

            try
            {
                List<T> toRemove = new List<T>();
                //Item already exists, all we need to check is if its updated
                foreach (var existingItem in oldCollection)
                {
                    //Dont exist so mark for deletion
                    if (!dictNew.ContainsKey(existingItem.GetPropertyByName(UniqueKeyProperty)))
                    {
                        toRemove.Add(existingItem);
                    }
                    else //Update
                    {
                        // An item present on both sides keeps its identity and takes the new
                        // item's values. The exception is the four artwork properties passed as
                        // the bypass list, which keep their current values.
                        existingItem.MergeFrom(dictNew[existingItem.GetPropertyByName(UniqueKeyProperty)],
                            null, new string[] { "Artwork", "ArtworkThumbnail", "ArtworkImageSource", "ArtworkThumbnailImageSource" });
                    }
                }

                // New keys are appended as the new instances themselves; the reorder step below
                // moves them into place.
                foreach (var item in newCollection)
                {
                    if (!dictOld.ContainsKey(item.GetPropertyByName(UniqueKeyProperty)))
                    {
                        oldCollection.Add(item);
                    }
                }

                // Removal waits until the enumeration of oldCollection above has finished, because
                // changing a Collection<T> while enumerating it throws InvalidOperationException.
                foreach (var item in toRemove)
                {
                    oldCollection.Remove(item);
                }

                //First sync the collections by removal and addition
                //then check if we need to change order around in the collection
                dictOld.Clear();
                // Rebuilds dictOld from the synced collection, so every key in newCollection now
                // resolves to the instance actually held, including those just appended.
                foreach (var item in oldCollection)
                {
                    dictOld.Add(item.GetPropertyByName(UniqueKeyProperty), item);
                }

                // Walks newCollection in order and moves each matching item to the same index;
                // each Move raises a CollectionChanged notification. Example: old [A,B,C] and new
                // [C,A,D]. B is removed and D appended, giving [A,C,D]. C sits at 1, so Move(1,0)
                // gives [C,A,D]. A and D are then already at 1 and 2.
                int newIndex = 0;
                foreach (var item in newCollection)
                {
                    T oldItem = dictOld[item.GetPropertyByName(UniqueKeyProperty)];

                    //Object in collection of a different index?
                    int oldIndex = oldCollection.IndexOf(oldItem);
                    if (oldIndex != newIndex)
                    {
                        oldCollection.Move(oldIndex, newIndex);
                    }
                    newIndex++;
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception text, then rethrows with throw; so the caller still gets
                // the original exception and stack trace.
                Logger.Log("MergeUpdate::MergeUpdateAsync - " + ex.ToString(), "MergeUpdateFields");
                throw;
            }
        }

        /// <summary>Compares two collections to see Whats changed between them</summary>
        /// <param name="oldCollection">The old collection.</param>
        /// <param name="newCollection">The new collection.</param>
        /// <param name="UniqueKeyProperty">The unique key property.</param>
        /// <param name="added">The added.</param>
        /// <param name="removed">The removed.</param>
        /// <param name="changed">The changed.</param>
        public static void WhatsChanged<T>(this IEnumerable<T> oldCollection, IEnumerable<T> newCollection, ref IList<T> added,
                                        ref IList<T> removed, ref IList<T> changed, string UniqueKeyProperty, string [] propertiesToIgnore)
        {
            // Unlike MergeUpdateFields, a repeated key is logged and the first item with it is
            // kept, instead of throwing. A null key still throws from ContainsKey before the try
            // block. added, removed and changed are only appended to, never cleared or replaced,
            // so they must be non-null.
            Dictionary<object, T> dictOld = new Dictionary<object, T>();
            Dictionary<object, T> dictNew = new Dictionary<object, T>();

            foreach (var item in oldCollection)
            {
                if (!dictOld.ContainsKey(item.GetPropertyByName(UniqueKeyProperty)))
                {
                    dictOld.Add(item.GetPropertyByName(UniqueKeyProperty), item); 
                }
                else
                {
                    Logger.Log("MergeUpdate::WhatsChanged - duplicate unique key in old collection", "WhatsChanged");
                }
            }
            foreach (var item in newCollection)
            {
                if (!dictNew.ContainsKey(item.GetPropertyByName(UniqueKeyProperty)))
                {
                    dictNew.Add(item.GetPropertyByName(UniqueKeyProperty), item);
                }
                else
                {
                    Logger.Log("MergeUpdate::WhatsChanged - duplicate unique key in new collection", "WhatsChanged");
                }
            }

            try
            {
                // Lists are filled in three passes: changed during this loop, then added, then
                // removed from toRemove.
                List<T> toRemove = new List<T>();
                //Item already exists, all we need to check is if its updated
                foreach (var existingItem in oldCollection)
                {
                    //Dont exist so mark for deletion
                    if (!dictNew.ContainsKey(existingItem.GetPropertyByName(UniqueKeyProperty)))
                    {
                        toRemove.Add(existingItem);
                    }
                    else //Update
                    {
                        // The old item is the HasChanged source and its matching new item the
                        // destination, with no whitelist and propertiesToIgnore as the bypass
                        // list. When they differ, the new item goes into changed, not the old one.
                        // Old items sharing a key are each compared with the same new item, so
                        // that item can be added more than once.
                        if (existingItem.HasChanged(dictNew[existingItem.GetPropertyByName(UniqueKeyProperty)], null, propertiesToIgnore))
                        {
                            changed.Add(dictNew[existingItem.GetPropertyByName(UniqueKeyProperty)]);
                        }
                    }
                }

                foreach (var item in newCollection)
                {
                    if (!dictOld.ContainsKey(item.GetPropertyByName(UniqueKeyProperty)))
                    {
                        added.Add(item);
                    }
                }

                foreach (var item in toRemove)
                {
                    removed.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("WhatsChanged::MergeUpdateAsync - " + ex.ToString(), "WhatsChanged");
                throw;
            }
        } 
    }
}
