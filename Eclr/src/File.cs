using System;
using System.IO;

namespace Eclr
{
	#region file servies
	#region component [public] class VirtualFile

	/// <summary>
	/// Servies file operations on the delivered Operating System.
	/// </summary>
	[Obsolete("Please use class 'System.IO.File' instead")]
	public class File
	{
		/// <summary>the file name, null terminated</summary>
		unsafe public byte* FileName;
		/// <summary>entry in the filetable that corresponds to this file</summary>
		public ushort TableEntry;

		/// <summary>Indicates if a physical file is mapped to the object.</summary>
		public bool IsUsed;

		/// <summary>indicates if this file is reserved</summary>
		public bool IsReserved;

		/// <summary>maximum possible number of simultaneously opened files.</summary>
		[Managed]
		private const ushort nFileSlot = 8;
		/// <summary>list with possible slots where a file can be stored</summary>
		[Managed, ArrayShape(nFileSlot)]
		static private File[] FileSlotList;

		#region [managed] class constructor
		[Managed]
		public File()
		{
		}
		#endregion

		#region [managed] ~File
        /// <summary>
        /// 'File' destructor
        /// </summary>
		[Managed]
		~File()
		{ 
			// The finalizer closes the file, so an unreferenced File releases its mapping even
			// when the caller never called Close.
			Close();
		}
		#endregion
		
		#region [managed, native path of Open] Open()
		
		unsafe public bool Open(byte* pathName, ushort fileMode)
		{
			return false;
		}
		#endregion

		#region [managed, native path of Read] Read()
		
		unsafe public int Read(void* buffer, uint offset, uint count)
		{
            return 0;
		}
		#endregion

		#region [managed, native path of Write] Write()
		
		unsafe public int Write(void* buffer, uint offset, uint count)
		{
			return 0;
		}
		#endregion

		#region [managed, native path of Seek] Seek()
		
		public int Seek(int offset, ushort origin)
		{
			return 0;
		}
		#endregion

		#region [managed, native path of Tell] Tell()
		
		public int Tell()
		{
			return 0;
		}
		#endregion

		#region [managed, native path of Close] Close()
		
		public bool Close()
		{
			return false;
		}
		#endregion

		#region [managed, native path of Delete] Delete()
		
		unsafe static public bool Delete(byte* pathName)
		{
            return false;
		}
		#endregion
		#region [managed] class constructor

		[Managed]
		static File()
		{
			// The table size must stay equal to nFileSlot. The loops and the 1-based range check
			// above all bound their indexes by nFileSlot, not by the array length.
			FileSlotList = new File[nFileSlot];
		}

		#endregion

		#region [managed] GetFreeFileSlot()

		/// <summary>
		/// Returns a free slot that could be used for file io.
		/// If no free slot found, a new slot is created.
		/// </summary>
		/// <returns>the free file-slot</returns>
		[Managed]
		static public File GetFreeFileSlot()
		{
			File fileobj = null;

			// Both passes run under one lock on the table array, so two callers cannot reserve the
			// same object or fill the same empty position. The same lock guards GetFileAtSlot and
			// IsAlreadyOpen.
			lock (FileSlotList)
			{
				bool got_file = false;
				/* Search for an existing but not reserver File slot */
				for (ushort i = 0; i < nFileSlot; i++)
				{
					fileobj = FileSlotList[i];
					if (fileobj != null && !fileobj.IsReserved)
					{
						fileobj.IsReserved = true;
						got_file = true;
						break;
					}
					// Resetting here keeps a reserved object found in the last iteration from
					// being returned. After the loop, fileobj is non-null only if the break was
					// taken.
					fileobj = null;
				}
				// if no free slot was found, create a new one
				if (!got_file)
				{
					// If all eight positions hold reserved objects, neither pass assigns fileobj
					// and the method returns null. Callers must handle a null slot.
					for (ushort i = 0; i < nFileSlot; i++)
					{
						if (FileSlotList[i] == null)
						{
							fileobj = new File();
							// TableEntry is stored as index + 1, so zero never names a slot.
							// GetFileAtSlot subtracts the one again. Slot index 3 gets TableEntry
							// 4.
							fileobj.TableEntry = (ushort)(i + 1);
							fileobj.IsReserved = true;
					        FileSlotList[i] = fileobj;
							break;
						}
					}
				}
			}
			return fileobj;
		}

		#endregion

		#region [managed] GetFileAtSlot

		/// <summary>
		/// Returns the content of the file table at the position nTableEntry.
		/// </summary>
		/// <param name="nTableEntry">Index to the file slot table or file obj ptr</param>
		/// <returns>file slot</returns>
		[Managed]
		static public File GetFileAtSlot(ushort nTableEntry)
		{
			File fileobj = null;
			lock (FileSlotList)
			{
				// nTableEntry is a ushort, so nTableEntry - 1 is computed as an int. Entry 0
				// becomes -1 and is rejected rather than wrapping to 65535. Valid entries are
				// 1-based: entry 1 reads index 0, and entry 8 reads index 7.
				if ((nTableEntry - 1) >= 0 && (nTableEntry - 1) < nFileSlot)
				{
					fileobj = FileSlotList[nTableEntry - 1];
				}
			}
			return fileobj;
		}

		#endregion

		#region [managed] IsAlreadyOpen

		/// <summary>
		/// Checks if a specific file is already open.
		/// </summary>
		/// <param name="fileName">zero-terminated character string containing the filename </param>
		/// <returns>Returns true if the file is already open or false elsewise.</returns>
		[Managed]
		static unsafe public bool IsAlreadyOpen(byte* fileName)
		{
			bool bRet = false;
			lock (FileSlotList)
			{
				for (ushort i = 0; i < nFileSlot; i++)
				{
					// Only slots marked IsUsed are compared, so FileName is read only for objects
					// that have a physical file mapped. A null or unused slot is never passed to
					// StrCmp.
					if ((FileSlotList[i] != null) && (FileSlotList[i].IsUsed))
					{
                        if (Helper.StrCmp(FileSlotList[i].FileName, fileName) == 0)
						{
							bRet = true;
							break;
							
						}
					}
				}
			}
			return bRet;
		}
        #endregion
	}

    #endregion //file servies

	#endregion
}
