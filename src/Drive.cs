namespace melvimex.DVDWriter { 
	public struct Drive { 
		public string name;
		public string product;
		/// <summary>
		/// Asked of the engine at each read; null when the drive holds no writable disc.
		/// </summary>
		public ulong? MediaCapacity {
			get {
				ulong capacity;
				return AuthorScript.AS_GetMediaCapacity(name, out capacity) == 0 ? capacity : (ulong?)null;
			}
		}
		public override string ToString() {
			// Two spaces separate name and product; a null field formats as empty text.
			var text = string.Format("{0}  {1}",
				name, product);
			return text;
		}
	}
}
