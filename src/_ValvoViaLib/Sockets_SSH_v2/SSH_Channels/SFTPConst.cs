namespace ValvoVia.Sockets.SSH2 {

	//
	//	SSH PROTOCOL
	//
	//		https://www.rfc-editor.org/rfc/rfc4251
	//		https://www.rfc-editor.org/rfc/rfc4253
	//		https://www.rfc-editor.org/rfc/rfc4254
	//
	public static class SFTPConst {
		public const string		RequiresSSHLinkError		= "SFTP/SCP file transfer requires an SSH connection.";

		public const char		DirectorySeparatorChar		= '/'; //UNIX_SEPARATOR

		public const string		SUBSYSTEM_NAME_sftp		= "sftp";

		public const int		MAX_PAYLOAD_SIZE		= 5 * 1024 * 1024;	// ~ 5 MB

		public const byte		FXP_NONE				= 0;
		public const byte		FXP_INIT				= 1;
		public const byte		FXP_VERSION				= 2;
		public const byte		FXP_OPEN				= 3;
		public const byte		FXP_CLOSE				= 4;
		public const byte		FXP_READ				= 5;
		public const byte		FXP_WRITE				= 6;
		public const byte		FXP_LSTAT				= 7;
		public const byte		FXP_FSTAT				= 8;
		public const byte		FXP_SETSTAT				= 9;
		public const byte		FXP_FSETSTAT			= 10;
		public const byte		FXP_OPENDIR				= 11;
		public const byte		FXP_READDIR				= 12;
		public const byte		FXP_REMOVE				= 13;
		public const byte		FXP_MKDIR				= 14;
		public const byte		FXP_RMDIR				= 15;
		public const byte		FXP_REALPATH			= 16;
		public const byte		FXP_STAT				= 17;
		public const byte		FXP_RENAME				= 18;
		public const byte		FXP_READLINK			= 19;
		public const byte		FXP_SYMLINK				= 20;

		public const byte		FXP_STATUS				= 101;
		public const byte		FXP_HANDLE				= 102;
		public const byte		FXP_DATA				= 103;
		public const byte		FXP_NAME				= 104;
		public const byte		FXP_ATTRS				= 105;

		public const byte		FXP_EXTENDED			= 200;
		public const byte		FXP_EXTENDED_REPLY		= 201;

		public const uint		FILEXFER_ATTR_SIZE			= 0x00000001;
		public const uint		FILEXFER_ATTR_UIDGID		= 0x00000002;
		public const uint		FILEXFER_ATTR_PERMISSIONS	= 0x00000004;
		public const uint		FILEXFER_ATTR_ACMODTIME		= 0x00000008;
		public const uint		FILEXFER_ATTR_EXTENDED		= 0x80000000;

		public const uint		FX_OK						= 0;
		public const uint		FX_EOF						= 1;
		public const uint		FX_NO_SUCH_FILE				= 2;
		public const uint		FX_PERMISSION_DENIED		= 3;
		public const uint		FX_FAILURE					= 4;
		public const uint		FX_BAD_MESSAGE				= 5;
		public const uint		FX_NO_CONNECTION			= 6;
		public const uint		FX_CONNECTION_LOST			= 7;
		public const uint		FX_OP_UNSUPPORTED			= 8;

		public const uint		FXF_READ			= 0x00000001;
		public const uint		FXF_WRITE			= 0x00000002;
		public const uint		FXF_APPEND			= 0x00000004;
		public const uint		FXF_CREAT			= 0x00000008;
		public const uint		FXF_TRUNC			= 0x00000010;
		public const uint		FXF_EXCL			= 0x00000020;

		public const uint		FILEXFER_VERSION	= 3;

		//FILE MODE, ATTRIBUTES, PERMISSION_TYPE, PERMISSIONS
		//
		//S_IFMT	(octal: 170000)	file permission bits mask
		//S_IFSOCK	(octal: 140000)	socket
		//S_IFLNK	(octal: 120000)	symbolic link
		//S_IFREG	(octal: 100000)	regular file
		//S_IFBLK	(octal: 60000)	block device
		//S_IFDIR	(octal: 40000)	directory
		//S_IFCHR	(octal: 20000)	character device
		//S_IFIFO	(octal: 10000)	FIFO
		//S_ISUID	(octal: 04000)	set UID bit
		//S_ISGID	(octal: 02000)	set-group-ID bit (see below)
		//S_ISVTX	(octal: 01000)	sticky bit (see below)
		//S_IRWXU	(octal: 00700)	mask for file owner permissions
		//S_IRUSR	(octal: 00400)	owner has read permission
		//S_IWUSR	(octal: 00200)	owner has write permission
		//S_IXUSR	(octal: 00100)	owner has execute permission
		//S_IRWXG	(octal: 00070)	mask for group permissions
		//S_IRGRP	(octal: 00040)	group has read permission
		//S_IWGRP	(octal: 00020)	group has write permission
		//S_IXGRP	(octal: 00010)	group has execute permission
		//S_IRWXO	(octal: 00007)	mask for permissions for others (not in group)
		//S_IROTH	(octal: 00004)	others have read permission
		//S_IWOTH	(octal: 00002)	others have write permission
		//S_IXOTH	(octal: 00001)	others have execute permission
		//
		public const uint		ATTR_PERM_MASK_DIR		= 0b100_000_000_000_000;	//OCTAL 4_0000
		public const uint		ATTR_PERM_MASK_FILE		= 0b1000_000_000_000_000;	//OCTAL 10_0000
		public const uint		ATTR_PERM_MASK_SYMLINK	= 0b1010_000_000_000_000;	//OCTAL 12_0000

		public static bool ATTR_PERM_IsDir(uint uATTR) {
			return (uATTR & 0xF000) == ATTR_PERM_MASK_DIR;
		}

		public static bool ATTR_PERM_IsSymlink(uint uATTR) {
			return (uATTR & 0xF000) == ATTR_PERM_MASK_SYMLINK;
		}
	} // END: class SFTPConst

}
