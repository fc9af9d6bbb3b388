namespace GangWriter {
	/// <summary>
	/// 升级数据类
	/// </summary>
	class UpdateData {
		/// <summary>
		/// 3198 版本的升级数据
		/// </summary>
		public byte[] storedData3198;
		/// <summary>
		/// 3199 版本的升级数据
		/// </summary>
		public byte[] storedData3199;
	}
}
