namespace melvimex.DVDWriter { 
	public struct Drive { 
		public string name;
		public string product;
		public override string ToString() {
			// Two spaces separate name and product; a null field formats as empty text.
			var text = string.Format("{0}  {1}",
				name, product);
			return text;
		}
	}
}
