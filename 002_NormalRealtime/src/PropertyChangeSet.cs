/*
 * Records which property IDs changed in a fixed-size bool array sized at construction, plus a
 * summary flag; out-of-range IDs are ignored when set and read back as unchanged.
 */
namespace Normal.Realtime {
	public class PropertyChangeSet {
		private readonly bool[] _changeset;

		public PropertyChangeSet(uint max) {
			_changeset = new bool[max];
		}

		public void Clear() {
			for (int i = 0; i < _changeset.Length; i++) {
				_changeset[i] = false;
			}
			this.anyPropertiesChanged = false;
		}

		public void SetPropertyChanged(uint propertyID) {
			if (propertyID < _changeset.Length) {
				_changeset[propertyID] = true;
				anyPropertiesChanged = true;
			}
		}

		public bool anyPropertiesChanged {
			get; private set;
		}

		public bool this[uint propertyID] {
			get { return propertyID < _changeset.Length && _changeset[propertyID]; }
		}
	}
}
