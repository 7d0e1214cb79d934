namespace Syvetra
{
	/// <summary>
	/// Holds what was read from one node and what was taken from the firmware files for it; the
	/// device data and the file data are cleared separately.
	/// </summary>
	public class DeviceInfo
	{
		private int id;
		private string name;
		private int blockSize;
		private int memSize;
		private string bootLoaderVersionDevice;
		private string userProgVersionDevice;

		private string bootLoaderVersionFile;
		private string userProgVersionFile;
		private string userProgFilePath;
		private string bootLoaderFilePath;
		private string bllFilePath;
		private bool isFileOpened;

		private bool doUserProgUpdate;
		private bool doBootloaderUpdate;

		/// <summary>
		/// Id of Node.
		/// </summary>
		public int ID
		{
			get
			{
				return this.id;
			}
			set
			{
				this.id = value;
			}
		}

		/// <summary>
		/// Name of Node.
		/// </summary>
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		/// <summary>
		/// Flash size of block.
		/// </summary>
		public int BlockSize
		{
			get
			{
				return this.blockSize;
			}
			set
			{
				this.blockSize = value;
			}
		}

        /// <summary>
        /// Totoal size of flash.
        /// </summary>
		public int MemSize
		{
			get
			{
				return this.memSize;
			}
			set
			{
				this.memSize = value;
			}
		}

        /// <summary>
        /// Bootloader version of the device (read from flash).
        /// </summary>
		public string BootLoaderVersionDevice
		{
			get
			{
                return this.bootLoaderVersionDevice;
			}
			set
			{
                this.bootLoaderVersionDevice = value;
			}
		}

        /// <summary>
        /// User software version of the device (read from flash).
        /// </summary>
		public string UserProgVersionDevice
		{
			get
			{
                return this.userProgVersionDevice;
			}
			set
			{
                this.userProgVersionDevice = value;
			}
		}

        /// <summary>
        /// Current status of the bootloader.
        /// </summary>
        public string BootLoaderStatus
        {
            get; set;
        }

        /// <summary>
        /// Resets the values read from the node and both update flags; memSize, BootLoaderStatus
        /// and IsSecured are left unchanged.
        /// </summary>
        public void ClearDeviceData()
        {
            this.id = 0;
            this.name = null;
            this.blockSize = 0;
            this.bootLoaderVersionDevice = null;
            this.userProgVersionDevice = null;
            // Both update flags are cleared here and in ClearFileData, so after either call no
            // update is pending.
            this.doUserProgUpdate = false;
            this.doBootloaderUpdate = false;
        }

        /// <summary>
        /// Returns true if the device is secured and latest iApp is needed to update the device.
        /// </summary>
        public bool IsSecured { get; set; }

		/// <summary>
		/// Version of the bootloader file (hef file).
		/// </summary>
		public string BootLoaderVersionFile
		{
			get
			{
				return this.bootLoaderVersionFile;
			}
			set
			{
				this.bootLoaderVersionFile = value;
			}
		}

		/// <summary>
		/// Version of the user software file (hef file).
		/// </summary>
		public string UserProgVersionFile
		{
			get
			{
				return this.userProgVersionFile;
			}
			set
			{
                this.userProgVersionFile = value;
			}
		}

		/// <summary>
		/// Path to user software file.
		/// </summary>
		public string UserProgFilePath
		{
			get
			{
				return this.userProgFilePath;
			}
			set
			{
				this.userProgFilePath = value;
			}
		}

		/// <summary>
		/// Path to bootloader file.
		/// </summary>
		public string BootLoaderFilePath
		{
			get
			{
				return this.bootLoaderFilePath;
			}
			set
			{
				this.bootLoaderFilePath = value;
			}
		}

		/// <summary>
		/// Path to bll file.
		/// </summary>
		public string BllFilePath
		{
			get
			{
				return this.bllFilePath;
			}
			set
			{
				this.bllFilePath = value;
			}
		}

        /// <summary>
        /// Clears the file versions, the file paths and both update flags, and marks no file as
        /// opened; device data is left unchanged.
        /// </summary>
        public void ClearFileData()
        {
            this.bootLoaderVersionFile = null;
            this.userProgVersionFile = null;
            this.userProgFilePath = null;
            this.bootLoaderFilePath = null;
            this.bllFilePath = null;
            this.doUserProgUpdate = false;
            this.doBootloaderUpdate = false;

			this.isFileOpened = false;
        }

		/// <summary>
		/// Return true if firmware file has been opened.
		/// </summary>
		public bool IsFileOpened
		{
			get
			{
				return this.isFileOpened;
			}
			set
			{
				this.isFileOpened = value;
			}
		}

		/// <summary>
		/// Returns true if user firmware has to be updated.
		/// </summary>
		public bool DoUserProgUpdate
		{
			get
			{
				return this.doUserProgUpdate;
			}
			set
			{
				this.doUserProgUpdate = value;
			}
		}

		/// <summary>
		/// Returns true if bootloader has to be updated.
		/// </summary>
		public bool DoBootloaderUpdate
		{
			get
			{
				return this.doBootloaderUpdate;
			}
			set
			{
				this.doBootloaderUpdate = value;
			}
		}
	}
}
