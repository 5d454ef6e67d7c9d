/*
 * Wraps mounting-point handles in public objects and presents a non-generic list of them as a
 * typed list. MountingPoint forwards each property read to its handle and rethrows CbDiskException
 * as CBFSDiskException. MountingPointList unwraps every incoming item to its handle before it
 * reaches the backing list, and wraps every outgoing item in a new MountingPoint, so Contains,
 * IndexOf and Remove compare backing entries rather than wrappers. A read-only flag fixed at
 * construction guards all mutating members. MountingPointEnumerator applies the wrapping delegate
 * each time Current is read.
 */
namespace callback.CBFSDisk {
    using CbfsDiskInterop;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;

    [TypeConverterAttribute(typeof(ExpandableObjectConverter))]
    public class MountingPoint : System.ICloneable, System.IDisposable, IDescriptiveProperties {
    
		/// <summary>
		/// Set to null by Dispose; the properties, Clone and Unwrap read it without a null check.
		/// </summary>
		private MountingPointHandle obj = null;

		internal MountingPoint(MountingPointHandle obj) {
			this.obj = obj;
		}
		
		/// <summary>
		/// Lets MountingPointList store the handle instead of this wrapper.
		/// </summary>
		internal MountingPointHandle Unwrap() {
			return obj;
		}
		
        			/// <summary>
        			/// Each getter forwards to the handle and rethrows CbDiskException wrapped in
        			/// CBFSDiskException.
        			/// </summary>
        			[DefaultValue(0)]
        			public long AuthenticationId {
				get {
					try {
						return obj.GetAuthenticationId();
					} catch (CbDiskException ex) {
						throw new CBFSDiskException(ex);
					}
				}
			}
			            			[DefaultValue(0)]
            			public int Flags {
				get {
					try {
						return obj.GetFlags();
					} catch (CbDiskException ex) {
						throw new CBFSDiskException(ex);
					}
				}
			}
			            			[DefaultValue("")]
            			public string Name {
				get {
					try {
						return obj.GetName();
					} catch (CbDiskException ex) {
						throw new CBFSDiskException(ex);
					}
				}
			}
			        /// <summary>
			        /// Disposes the handle only if it implements IDisposable; a second call does
			        /// nothing because obj is then null.
			        /// </summary>
			        public void Dispose() {
			if (obj != null && obj is System.IDisposable) {
				((System.IDisposable)obj).Dispose();
			}
			obj = null;
		}
		
		/// <summary>
		/// Wraps the handle's own Clone result in a new MountingPoint.
		/// </summary>
		public object Clone() {
			return new MountingPoint((MountingPointHandle)obj.Clone());
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() {
			// Falls back to an empty array, and GetShouldSerialize to false, when the handle lacks
			// IDescriptiveProperties.
			if (obj is IDescriptiveProperties) {
				return ((IDescriptiveProperties)obj).GetDescriptiveProps();
			} else return new string[] {};
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			if (obj is IDescriptiveProperties) {
				return ((IDescriptiveProperties)obj).GetShouldSerialize();
			} else return false;
		}

    
    }

    	public sealed class MountingPointList : System.ICloneable, IList<MountingPoint>, ICollection<MountingPoint>, IEnumerable<MountingPoint>, System.Collections.IEnumerable, System.Collections.IList, System.Collections.ICollection {
   	
		private System.Collections.IList m_List = null;
		/// <summary>
		/// Fixed at construction; checked by every Add, Insert, Remove, RemoveAt, Clear and indexer
		/// setter.
		/// </summary>
		private bool readOnly = false;

		internal MountingPointList(System.Collections.IList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}

		public void Add(MountingPoint value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(MountingPoint value) {
			return m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(MountingPoint value){
			return m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, MountingPoint value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

		/// <summary>
		/// IList.Remove returns nothing, so presence is tested first; the result is true only if
		/// the entry existed before removal.
		/// </summary>
		public bool Remove(MountingPoint value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			bool ans = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return ans;
		}

		/// <summary>
		/// Stops when either the list or the array runs out, without throwing; 3 items copied into
		/// a length-4 array at index 2 fill slots 2 and 3 and drop the third.
		/// </summary>
		public void CopyTo(MountingPoint[] array, int index) {
			System.Collections.IEnumerator enumerator = GetEnumerator();
			while (enumerator.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(enumerator.Current), index++);
		}

		public System.Collections.Generic.IEnumerator<MountingPoint> GetEnumerator() {
			return new MountingPointEnumerator(m_List.GetEnumerator(), new ObjectWrapper(Wrap));
		}

		public int Add(object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			return m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(object value) {
			return m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(object value){
			return m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

        object System.Collections.IList.this[int index] {
			get {
				return WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}

		public void Remove(object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Remove(UnwrapHelper(value));
		}

		public void CopyTo(System.Array array, int index) {
			System.Collections.IEnumerator enumerator = m_List.GetEnumerator();
			while (enumerator.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(enumerator.Current), index++);
		}

		/// <summary>
		/// Passes a MountingPoint through and wraps anything else as a handle; any other type makes
		/// the cast throw InvalidCastException.
		/// </summary>
		private static object Wrap(object o) {
			if (o is MountingPoint)
				return (MountingPoint)o;
			else
				return new MountingPoint((MountingPointHandle)o);
		}

		/// <summary>
		/// Accepts either form, so backing lists holding handles or MountingPoint objects both
		/// work.
		/// </summary>
		private static object Unwrap(object o) {
			if (o is MountingPointHandle)
				return (MountingPointHandle)o;
			else
				return ((MountingPoint)o).Unwrap();
		}

		/// <summary>
		/// Keeps null entries null instead of producing a MountingPoint around a null handle.
		/// </summary>
		private object WrapHelper(object o) {
			return o == null ? null : Wrap(o);
		}

		private object UnwrapHelper(object o) {
			return o == null ? null : Unwrap(o);
		}

        	public int Count {
			get {
				return m_List.Count;
			}
		}

        public bool IsSynchronized {
			get {
				return m_List.IsSynchronized;
			}
		}

		public object SyncRoot {
			get {
				return m_List.SyncRoot;
			}
		}

		/// <summary>
		/// Adds clones, not coll's own wrappers; each Add checks readOnly, so a read-only list
		/// throws on the first item while an empty coll adds nothing.
		/// </summary>
		public void AddRange(MountingPointList coll) {
			foreach (MountingPoint item in coll) {
				Add((MountingPoint)item.Clone());
			}
		}

		public void Clear() {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Clear();
		}

        public bool IsFixedSize {
			get {
				return m_List.IsFixedSize;
			}
		}

        public bool IsReadOnly {
			get {
				return readOnly;
			}
		}

		public void RemoveAt(int index) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.RemoveAt(index);
		}

		public MountingPoint this[int index] {
			get {
				return (MountingPoint)WrapHelper(m_List[index]) ;
			}
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		
         System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return new MountingPointEnumerator(m_List.GetEnumerator(), new ObjectWrapper(Wrap));
		}		
        	    /// <summary>
        	    /// The new backing ArrayList holds cloned MountingPoint wrappers rather than
        	    /// handles, which Wrap and Unwrap both accept; the read-only flag is copied.
        	    /// </summary>
        	    public object Clone() {
      ArrayList list = new ArrayList();
      for (int i=0; i<Count; i++)
      {
	      				list.Add(this[i].Clone());
      }
      return new MountingPointList(list, readOnly);
    }
	
	}

    	public class MountingPointEnumerator : System.Collections.Generic.IEnumerator<MountingPoint>, System.IDisposable, System.Collections.IEnumerator {
	private ObjectWrapper Wrap;
	
	private System.Collections.IEnumerator m_Enumerator = null;

	internal MountingPointEnumerator(System.Collections.IEnumerator enumerator, ObjectWrapper wrap) {
		m_Enumerator = enumerator;
		Wrap = wrap;
	}

	protected object WrapHelper(object o) {
		return o == null ? null : Wrap(o);
	}

	/// <summary>
	/// Wraps on every read, so reading Current twice at one handle position yields two distinct
	/// MountingPoint objects.
	/// </summary>
	public MountingPoint Current {
		get {
			return (MountingPoint)WrapHelper(m_Enumerator.Current);
		}
	}

	object System.Collections.IEnumerator.Current {
		get {
			return WrapHelper(m_Enumerator.Current);
		}
	}

	public bool MoveNext() {
		return m_Enumerator.MoveNext();
	}

	public void Reset() {
		m_Enumerator.Reset();
	}

	/// <summary>
	/// Only drops the inner enumerator reference; no wrapper or handle is disposed.
	/// </summary>
	public void Dispose() {
		m_Enumerator = null;
	}
}
}
