/*
 * Implements the host side of the Bluetooth HCI protocol over an HciUsb transport. Outgoing
 * commands and ACL data are packed into HCI packets and sent through the transport. Incoming
 * events and ACL data arrive through the transport's events and are decoded into this class's
 * higher-level events. A link table records each open connection: a row is added on Connection
 * Complete, updated by later events and command completions, and removed on Disconnection
 * Complete. Two semaphores hold the controller's command and ACL buffer credits, so ReadBufferSize
 * must complete before SendAclData can send anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using LameBT.Lips;
using LameBT.Supports;

namespace LameBT.Layers
{

	/// <summary>
	/// Every public command method returns the result of HciCommand: -7 if no command credit frees
	/// up within the timeout, otherwise the transport's send result.
	/// </summary>
	internal sealed class HCI : IDisposable
	{

		/// <summary>
		/// One row per open connection, created only from a successful Connection Complete event;
		/// the timeout, slot and packet-type fields stay zero until the matching event or command
		/// completion fills them.
		/// </summary>
		private class TableItem
		{
			public BthDevice btd;					// target device
			public byte[] ConnectionHandle = new byte[2];	// connection handle
			public byte LinkType;					// link type
			public byte EncryptionEnabled;			// encryption enabled
			/// <summary>
			/// Null when no L2CAP PDU is being rebuilt; otherwise sized to the L2CAP payload length
			/// plus its 4-byte header.
			/// </summary>
			public byte[] L2capReassemblePacket;	// L2cap reassemble packet
			/// <summary>
			/// Next write index into L2capReassemblePacket; the PDU is complete when it equals the
			/// buffer length.
			/// </summary>
			public short L2capReassemblePointer;	// L2cap pointer
			public UInt16 LinkSupervisionTimeout;	//Link Supervision Timeout value for the connection.
			public UInt16 AutomaticFlushTimeout;	//Flush timeout in milliseconds
			public UInt16 LmpMaxSlots;				// The maximum slots allowed for LMP trans._
			public UInt16 PacketType;				// valid packet types
		}
		/// <summary>
		/// Searched with Find, so when two rows match the first one wins; every lookup, add and
		/// remove locks the list itself.
		/// </summary>
		List<TableItem> LinkTable=new List<TableItem>();		// link table: a set of each connections

		public event BthEventDelegates.L2capDataReceivedHandler L2capDataReceived;
		/// <summary>
		/// Each On... raiser below checks for subscribers first, so raising an event with no
		/// handlers does nothing.
		/// </summary>
		private void OnL2capDataReceived(BthDevice btd, byte[] connectionHandle, byte[] data)
		{
			if (L2capDataReceived != null)
				L2capDataReceived(btd,connectionHandle,data);
		}
		public event BthEventDelegates.HciCommandErrorHandler HciCommandError;
		private void OnHciCommandError(string command, byte errorCode)
		{
			if (HciCommandError != null)
				HciCommandError(command, errorCode);
		}
		public event BthEventDelegates.HciSemaphoreTimeoutHandler HciSemaphoreTimeout;
		private void OnHciSemaphoreTimeout(bool commandOrData)
		{
			if (HciSemaphoreTimeout != null)
				HciSemaphoreTimeout(commandOrData);
		}
		public event BthEventDelegates.InquiryCompleteHandler InquiryComplete;
		private void OnInquiryComplete()
		{
			if (InquiryComplete != null)
				InquiryComplete();
		}
		public event BthEventDelegates.InquiryResultHandler InquiryResult;
		private void OnInquiryResult(byte numberOfResults, byte[] results)
		{
			if (InquiryResult != null)
				InquiryResult(numberOfResults, results);
			}
		public event BthEventDelegates.ConnectionCompleteHandler ConnectionComplete;
		private void OnConnectionComplete(BthDevice btd, byte[] connectionHandle, byte linkType)
		{
			if (ConnectionComplete != null)
				ConnectionComplete(btd, connectionHandle, linkType);
		}
		public event BthEventDelegates.ConnectionErrorHandler ConnectionError;
		private void OnConnectionError(BthDevice btd, byte errorCode)
		{
			if (ConnectionError != null)
				ConnectionError(btd, errorCode);
		}
		public event BthEventDelegates.DisconnectionCompleteHandler DisconnectionComplete;
		private void OnDisconnectionComplete(BthDevice btd, byte reason)
		{
			if (DisconnectionComplete != null)
				DisconnectionComplete(btd, reason);
		}
		public event BthEventDelegates.ReadAddressCompleteHandler ReadAddressComplete;
		private void OnReadAddressComplete(byte[] bd_addr)
		{
			if (ReadAddressComplete != null)
				ReadAddressComplete(bd_addr);
		}
		public event BthEventDelegates.RemoteNameRequestCompleteHanlder RemoteNameRequestComplete;
		private void OnRemoteDeviceName(byte[] bd_addr, string name)
		{
			if (RemoteNameRequestComplete != null)
				RemoteNameRequestComplete(bd_addr, name);
		}
		public event BthEventDelegates.ReadLocalNameCompleteHandler ReadLocalNameComplete;
		private void OnReadLocalNameComplete(string name)
		{
			if (ReadLocalNameComplete != null)
				ReadLocalNameComplete(name);
		}
		
		public struct VersionInfomationStruct
		{
			public byte HCI_Version;
			public UInt16 HCI_Revision;
			public byte LMP_Version;
			public UInt16 Manufacturer_Name;
			public UInt16 LMP_Subversion;
		}
		/// <summary>
		/// Filled only when Read Local Version Information completes. It is a public struct field,
		/// so callers read a copy of the values as they stand at that moment.
		/// </summary>
		public VersionInfomationStruct VersionInfomation=new VersionInfomationStruct();
		
#region Public properties

		private byte[] _LocalAddress=new byte[6];
		/// <summary>
		/// Returns the internal array rather than a copy. It reads as six zero bytes until a Read
		/// BD_ADDR completion overwrites it.
		/// </summary>
		public byte[] LocalAddress{get{return _LocalAddress;}}

#endregion
		
		/// <summary>
		/// Command Status carries no device address, so a failed Create Connection is reported
		/// against the device passed to the most recent CreateConnection call.
		/// </summary>
		private BthDevice ConnectingDevice;

		/// <summary>
		/// Starts with one credit, so only one command can be outstanding until a Command Complete
		/// or Command Status event returns the credit; the ceiling is 255.
		/// </summary>
		private Semaphore CommandPacketsCounter=new Semaphore(1,255);
		/// <summary>
		/// Stays null until Read Buffer Size completes, and until then SendAclData returns -4.
		/// </summary>
		private Semaphore AclPacketsCounter;
		/// <summary>
		/// Largest ACL payload the controller accepts per packet; SendAclData splits data into
		/// chunks of this size.
		/// </summary>
		private Int16 HC_ACL_Data_Packet_Length;
		private Int16 HC_Total_Num_ACL_Data_Packets;
		
		// Arbitration-thread management
		private const uint timeout=10000;

		// HciUsb class
		HciUsb iHciUsb;

		bool isDisposed=false;

		/// <summary>
		/// Opens the adaptor before subscribing to it. A BthException from opening propagates to
		/// the caller, and no handlers are attached in that case.
		/// </summary>
		public HCI(HciUsb tHciUsb)
		{
			iHciUsb=tHciUsb;
			try
			{
				iHciUsb.OpenUsbAdaptor();
			}
			catch(BthException)
			{
				throw;
			}
			
			// connect event handler
			iHciUsb.HciEventReceived+=	new BthEventDelegates.HciEventReceivedHandler(iHciUsb_HciEventReceived);
			iHciUsb.AclDataReceived+=	new BthEventDelegates.AclDataReceivedHandler(iHciUsb_AclDataReceived);
		}
		
		public void Close()
		{
			Dispose();
		}
		/// <summary>
		/// Detaches both handlers before closing the semaphores, so no event can reach a closed
		/// semaphore afterwards; later calls do nothing.
		/// </summary>
		public void Dispose()
		{
			if (isDisposed==false)
			{
				// disconnect event handler
				iHciUsb.AclDataReceived-=	new BthEventDelegates.AclDataReceivedHandler(iHciUsb_AclDataReceived);
				iHciUsb.HciEventReceived-=	new BthEventDelegates.HciEventReceivedHandler(iHciUsb_HciEventReceived);

				// close signal per device
	            if (AclPacketsCounter!=null)  
	            {
					AclPacketsCounter.Close();
					AclPacketsCounter=null;
	            }
				CommandPacketsCounter.Close();

			}
			isDisposed=true;

		}		


		/// <summary>
		/// Returns the link-table row's own two-byte array, or null when no open connection has
		/// this device's address.
		/// </summary>
		public byte[] GetConnectionHandle(BthDevice btd)
		{
			TableItem item=LinkTableFindAddress(btd.Address,0);
			if (item!=null) return item.ConnectionHandle; else return null;
		}

		/// <summary>
		/// The handle must have no flag bits in its high byte. broadcastFlag is ORed into that byte
		/// as given, so it must already sit in bits 6-7. Returns 0 on success or a negative code:
		/// -26 bad handle, -8 empty data, -4/-5 buffer size not yet read, -11 unknown connection,
		/// -7 credit timeout, or the transport's own error.
		/// </summary>
		public int SendAclData(byte[] connectionHandle, byte broadcastFlag, byte[] data)
		{
			// Builds the 16-bit handle little-endian. Zero and values above 0x0EFF are rejected,
			// so any flag bit in byte 1 also fails this check.
			UInt16 ch=(UInt16)(connectionHandle[0]+(connectionHandle[1]<<8));
			if (ch==0 || ch>0x0EFF)
			{
				Console.WriteLine(DateTime.Now.ToString()+" Invalid connection Handle in HCI.SendAclData");
				return -26;
			}
			if (data==null || data.Length==0)
				return -8;
	
			if (AclPacketsCounter==null)
				return -4;
			
			if (HC_ACL_Data_Packet_Length==0 || HC_Total_Num_ACL_Data_Packets==0)
				return -5;

			TableItem item=LinkTableFindConnectionHandle(connectionHandle,0);
			if (item==null)
				return -11;
			
			// Splits data into chunks. For example, 1000 bytes with a 339-byte limit go out as 339
			// (PB 0x20), 339 (PB 0x10) and 322 (PB 0x10), each costing one ACL credit. An error
			// partway through returns after earlier chunks have already been sent.
			int index=0;
			int size=0;

			bool isFirst=true;
			byte pb;
			while (index<data.Length)
			{
				// obtain packet boundary flag
				if (isFirst==true)
				{
					isFirst=false;
					pb=0x20;	// start L2CAP PDU
				}
				else 
					pb=0x10;	// continue
					
				// packing segmant
				size=data.Length-index;
				if (size<=HC_ACL_Data_Packet_Length)
				{
					
					// instance ACL packet
					byte[] tmp=new byte[size+4];
					tmp[0]=connectionHandle[0];
					// Byte 1 holds the top handle bits, the packet-boundary flag in bits 4-5 and
					// the broadcast flag in bits 6-7; bytes 2-3 are the chunk length,
					// little-endian.
					tmp[1]=(byte)(connectionHandle[1]|pb|broadcastFlag);
					tmp[2]=(byte)(size&0x00ff);
					tmp[3]=(byte)((size>>8)&0x00ff);
					for (int loop=4;loop<tmp.Length;loop++)
						tmp[loop]=data[index++];

					// decrement ACL buffer count of Controller
					if (AclPacketsCounter.WaitOne((int)timeout,false)==false)
					{
						Console.WriteLine(DateTime.Now.ToString()+" No more ACL buffer in HCI.SendAclData on "+connectionHandle[0].ToString("X2"));
						OnHciSemaphoreTimeout(false);
						return -7;
					}
					
					
					// send packet
					int result=iHciUsb.SendAclData(tmp);
					if (result<0)
						return result;
				}
				else
				{
					// instance ACL packet
					byte[] tmp=new byte[HC_ACL_Data_Packet_Length+4];
					tmp[0]=connectionHandle[0];
					tmp[1]=(byte)(connectionHandle[1]|pb|broadcastFlag);
					tmp[2]=(byte)(HC_ACL_Data_Packet_Length&0x00ff);
					tmp[3]=(byte)((HC_ACL_Data_Packet_Length>>8)&0x00ff);
					for (int loop=4;loop<tmp.Length;loop++)
						tmp[loop]=data[index++];

					// decrement ACL buffer count of Controller
					if (AclPacketsCounter.WaitOne((int)timeout,false)==false)
					{
						Console.WriteLine(DateTime.Now.ToString()+" No more ACL buffer in HCI.SendAclData on "+connectionHandle[0].ToString("X2"));
						OnHciSemaphoreTimeout(false);						
						return -7;
					}
					
					// send
					int result=iHciUsb.SendAclData(tmp);
					if (result<0)
						return result;
				}
				
			}

			return 0;

		}

		/// <summary>
		/// Compares two bytes of data starting at start with each row's handle, so event parameters
		/// can be searched in place at their handle offset.
		/// </summary>
		private TableItem LinkTableFindConnectionHandle(byte[] data, int start)
		{
			lock (LinkTable)
			{
				return LinkTable.Find(delegate(TableItem item)
				{
					int index=start;
					if (data[index++]==item.ConnectionHandle[0] && data[index]==item.ConnectionHandle[1])
						return true;
					else
						return false;
				});

			}
		}

		/// <summary>
		/// Matches all six address bytes, starting at start, against each row's device address.
		/// </summary>
		private TableItem LinkTableFindAddress(ReadOnlyCollection<byte> data, int start)
		{
			lock (LinkTable)
			{
				return LinkTable.Find(delegate(TableItem item)
				{
					int index=start;
					if (data[index++]==item.btd.Address[0] &&
					    data[index++]==item.btd.Address[1] &&
					    data[index++]==item.btd.Address[2] &&
					    data[index++]==item.btd.Address[3] &&
					    data[index++]==item.btd.Address[4] &&
					    data[index]==item.btd.Address[5])
					    return true;
					else
						return false;
				});

			}
		}

		/// <summary>
		/// Takes a command credit before building the packet, and only the Command Complete and
		/// Command Status events give it back. The packet is the opcode (little-endian), a one-byte
		/// parameter length, then the parameters; null or empty parameters send length 0.
		/// </summary>
		private int HciCommand(int ocf, int ogf, byte[] parameter)
		{
			// decrement CommandPacket buffer count of Controller
			if (CommandPacketsCounter.WaitOne((int)timeout,false)==false)
			{
				Console.WriteLine(DateTime.Now.ToString()+" No more command buffer in HCI.HciCommand");
				OnHciSemaphoreTimeout(true);
				return -7;
			}
			
			byte[] tmp;
			int opCode;
			
			if (parameter==null || parameter.Length==0) 
			{
				tmp=new byte[3];
				
				// The opcode packs the OCF in the low 10 bits and the OGF above them; for example,
				// OCF 0x0005 with OGF 0x01 gives 0x0405, sent as 0x05, 0x04.
				opCode=ocf|(ogf<<10);
				tmp[0]=(byte)(opCode&0xff);
				tmp[1]=(byte)((opCode>>8)&0xff);
				tmp[2]=0;
			} 
			else 
			{
				tmp=new byte[parameter.Length+3];	// parameter 0 included;
				
				opCode=ocf|(ogf<<10);
				tmp[0]=(byte)(opCode&0xff);
				tmp[1]=(byte)((opCode>>8)&0xff);
				tmp[2]=(byte)(parameter.Length);
				parameter.CopyTo(tmp,3);
			}

			return iHciUsb.SendHciCommand(tmp);
		}

		/// <summary>
		/// Rebuilds L2CAP PDUs from ACL packets per connection. Packets that are short, unknown or
		/// inconsistent are dropped without any event.
		/// </summary>
		private void iHciUsb_AclDataReceived(byte[] data)
		{
			if (data==null || data.Length<4)
				return;

			// Masks off the PB and broadcast flags so the handle matches the form stored in the
			// link table.
			byte[] ch=new byte[]{data[0], (byte)(data[1]&0x0f)};
			TableItem item=LinkTableFindConnectionHandle(ch,0);
			if (item==null)
				return;

			// Rejects packets whose declared length exceeds the bytes actually received.
			int hciLength=data[2]+(data[3]<<8);
			if (hciLength>data.Length-4)
				return;
			// Only start (0x20) and continuation (0x10) fragments are handled; other PB values are
			// ignored.
			switch ((data[1]&0x30))	// PB field
			{
			case 0x20:	// begin Fragment
				if (hciLength<2)
				{
					item.L2capReassemblePacket=null;
					break;
				}
				int l2capLength=data[4]+(data[5]<<8);
				// hciLength equal to the L2CAP length plus 4 means the whole PDU is in this
				// packet, which is delivered with its 4-byte L2CAP header included.
				if (hciLength-l2capLength==4) // same size
				{
					byte[] tempData=new byte[data[2]+(data[3]<<8)];
					for (int i=0;i<tempData.Length;i++)
						tempData[i]=data[4+i];
					OnL2capDataReceived(item.btd,ch,tempData);
				}
				else
				{	// tempData reassembling
					if (hciLength>l2capLength+4)
					{
						item.L2capReassemblePacket=null;
						break;
					}
					// For example, an L2CAP length of 600 with a 339-byte first fragment makes a
					// 604-byte buffer with the pointer at 339; a 265-byte continuation then fills
					// it and raises L2capDataReceived. A new start fragment always allocates a
					// fresh array, so an array already delivered is never overwritten.
					item.L2capReassemblePacket=new byte[l2capLength+4];   //include length, CID (4-octet)
					for (int i=0;i<hciLength;i++)
						item.L2capReassemblePacket[i]=data[i+4];
					item.L2capReassemblePointer=(short)hciLength;
				}
				break;
				
			case 0x10:	// continuing Fragment
				// A continuation is accepted only while a PDU is in progress and it fits in the
				// remaining space; otherwise it is dropped and the partial buffer is kept.
				if ((item.L2capReassemblePacket != null) && 
				    item.L2capReassemblePacket.Length-item.L2capReassemblePointer >= hciLength)
				{
					for (int i=0;i<hciLength;i++)
						item.L2capReassemblePacket[item.L2capReassemblePointer++]=data[i+4];
					if (item.L2capReassemblePointer==item.L2capReassemblePacket.Length)
					{
						OnL2capDataReceived(item.btd,ch,item.L2capReassemblePacket);
					}
				}
				break;
			}
		}

		/// <summary>
		/// data is an HCI event packet: byte 0 is the event code, byte 1 the parameter length, and
		/// the parameters start at byte 2. Unlisted event codes are ignored.
		/// </summary>
		private void iHciUsb_HciEventReceived(byte[] data)
		{
			switch(data[0])
			{
				case 0x01:	// Inquiry Complete
				{
					if (data[2]>0)	// Status
						OnHciCommandError("Inquiry", data[2]);
					else
						OnInquiryComplete();
					break;
				}
				case 0x02:	// Inquiry Result
				{	
					// data[2] is passed as the result count, and every byte after it is passed on
					// as the raw response block.
					byte[] results=new byte[data.Length-3];	// status(1) + NumberOfResponce(1) + eventcode(1)
					for (int i=3;i<data.Length;i++)
						results[i-3]=data[i];	// response parameter copy
					OnInquiryResult(data[2],results);
					break;	
				}

				case 0x03:	// Connection Complete
				{
					if (data[2]>0)	// Status
					{
						OnHciCommandError("Create Connection "+data[5].ToString("X2"),data[2]);

						OnConnectionError(new BthDevice(data,5), data[2]);
					}
					else
					{
						// Status 0: the handle is at bytes 3-4, the address starts at byte 5, the
						// link type is byte 11 and the encryption flag is byte 12. The row is in
						// the table before handlers run, so they can already send on it.
						TableItem item=new TableItem();
						
						// Generate BthDevice class
						item.btd=new BthDevice(data,5);
						
						// Generate connection handle
						item.ConnectionHandle[0]=data[3];
						item.ConnectionHandle[1]=data[4];
						
						// Link type
						item.LinkType=data[11];
						item.EncryptionEnabled=data[12];

						// Add item to the link table
						lock (LinkTable)
							LinkTable.Add(item);

						// raise Connetion complete event handler
						OnConnectionComplete(item.btd,item.ConnectionHandle,item.LinkType);
						
						}
					
					break;
				}
				case 0x05:	// Disconnection Complete
				{
					if (data[2]>0)	// Status
						OnHciCommandError("Disconnection", data[2]);
					else
					{
						
						// The handle starts at byte 3 and the reason is byte 5. The event is
						// raised before the row is removed, so handlers can still look the
						// connection up; an unknown handle raises nothing.
						TableItem item=LinkTableFindConnectionHandle(data,3);
						if (item!=null)
						{
							OnDisconnectionComplete(item.btd,data[5]);
							lock (LinkTable)
								LinkTable.Remove(item);
						}
					}
					break;
				}
				case 0x07:	// Remote Name Request Complete
				{
					byte[] bd_addr=new byte []{data[3],data[4],data[5],data[6],data[7],data[8]};

					if (data[2]>0)	// Status
					{
						OnHciCommandError("Remote Name Request", data[2]);
						OnRemoteDeviceName(bd_addr, null);
					}
					else
					{
						// search string length
						int strLen;
						// The name field starts at byte 9 and is scanned until a NUL byte, up to
						// index 257. For example, a 248-byte name without a NUL decodes all 248
						// bytes.
						for (strLen=9;strLen<257;strLen++)
						{
							if (data[strLen]==0) break;
						}	
						
						// Initiate string
						string name=System.Text.Encoding.UTF8.GetString(data,9,strLen-9);

						// report
						OnRemoteDeviceName(bd_addr,name);
						
					}
					break;
				}
				
				
				// Parameters: byte 2 is the credit count, bytes 3-4 are the opcode (little-endian)
				// and byte 5 is the status. A failed command raises HciCommandError and returns
				// before any return values are parsed.
				case 0x0E:	// Command Complete
				{
					// Release CommandPackets Semaphore: the command gives back its slot, as the
					// count the controller reports is how many it takes now, not how many more
					if (data[2]>0)
						CommandPacketsCounter.Release(1);

					
					// report any caused errors
					if (data[5]>0)
					{
						// The error string is the opcode's two bytes in the order received, low
						// byte first; for example, Reset prints "030C".
						string cmd=data[3].ToString("X2")+data[4].ToString("X2");
						OnHciCommandError(cmd, data[5]);
						return;
					}

					// Reset
					if (data[3]==0x03 && data[4]==0x0c)
						iHciUsb.ReadyToTell=true;

					// Flush
					if (data[3]==0x08 && data[4]==0x0c)
					{
						Console.WriteLine(DateTime.Now.ToString()+" Host issued Flush on "+data[6].ToString("X2"));
					}
					
					// Read Local Name command
					if (data[3]==0x14 && data[4]==0x0c)
					{
						// search string length
						int strLen;
						// The local name starts at byte 6 and is scanned until a NUL byte, giving
						// at most 248 bytes.
						for (strLen=6;strLen<254;strLen++)
						{
							if (data[strLen]==0) break;
						}	
						
						// Initiate string
						string name=System.Text.Encoding.UTF8.GetString(data,6,strLen-6);

						// report
						OnReadLocalNameComplete(name);
					}

					// Read Automatic flush timeout
					if (data[3]==0x27 && data[4]==0x0c)
					{
						// The return parameters hold the handle at bytes 6-7 and the timeout at
						// bytes 8-9; a handle with no table row is ignored.
						TableItem item=LinkTableFindConnectionHandle(data,6);
						if (item!=null)
							item.AutomaticFlushTimeout=(UInt16)(data[8]+(data[9]<<8));
					}
					
					// Read Link Supervision timeout
					if (data[3]==0x36 && data[4]==0x0c)
					{
						TableItem item=LinkTableFindConnectionHandle(data,6);
						if (item!=null)
							item.LinkSupervisionTimeout=(UInt16)(data[8]+(data[9]<<8));
					}
					
					// Read Local Version Information
					if (data[3]==0x01 && data[4]==0x10)
					{
						VersionInfomation.HCI_Version=data[6];
						VersionInfomation.HCI_Revision=(UInt16)(data[7]+(data[8]<<8));
						VersionInfomation.LMP_Version=data[9];
						VersionInfomation.Manufacturer_Name=(UInt16)(data[10]+(data[11]<<8));
						VersionInfomation.LMP_Subversion=(UInt16)(data[12]+(data[13]<<8));
					}
					
					
					// Read Buffer size
					if (data[3]==0x05 && data[4]==0x10)
					{
						// Bytes 8 is skipped; the total packet count at bytes 9-10 becomes both
						// the starting and the maximum count of a new ACL credit semaphore.
						HC_ACL_Data_Packet_Length=(Int16)(data[6]+(data[7]<<8));
						HC_Total_Num_ACL_Data_Packets=(Int16)(data[9]+(data[10]<<8));
						AclPacketsCounter=new Semaphore(HC_Total_Num_ACL_Data_Packets,HC_Total_Num_ACL_Data_Packets);
					}
					
					// Read BD
					if (data[3]==0x09 && data[4]==0x10)
					{
						_LocalAddress[0]=data[6];
						_LocalAddress[1]=data[7];
						_LocalAddress[2]=data[8];
						_LocalAddress[3]=data[9];
						_LocalAddress[4]=data[10];
						_LocalAddress[5]=data[11];

						// Handlers receive the same array that LocalAddress returns.
						OnReadAddressComplete(_LocalAddress);
					}
					
					break;
				}
					
						
						
						
				case 0x0F:	// Command Status
				{
					if (data[2]!=0)
					{
						// Create Connection has opcode 0x0405, received as 0x05, 0x04. Its failure
						// also raises ConnectionError for the device stored by CreateConnection.
						if (data[4]==0x05 && data[5]==0x04)	// Create Connection
						{
							OnHciCommandError("Create Connection "+ConnectingDevice.Address[0].ToString("X2"),data[2]);
							OnConnectionError(ConnectingDevice, data[2]);
						}
						else
						{
							string cmd=data[4].ToString("X2")+data[5].ToString("X2");
							OnHciCommandError(cmd, data[2]);
						}
					}

					// Release CommandPackets Semaphore, one slot as in Command Complete
					if (data[3]>0)
						CommandPacketsCounter.Release(1);

					break;
				}
				
				case 0x1D:	// Connection Packet Type Changed
				{
					if (data[2]>0)	// Status
						OnHciCommandError("Connection Packet Type", data[2]);
					else
					{
						TableItem item=LinkTableFindConnectionHandle(data,3);
						if (item!=null)
							item.PacketType=(UInt16)(data[5]+(data[6]<<8));
					}
					break;
				}
				
				case 0x13:	// Number Of Completed Packets
				{
					byte numHandles=data[2];
					int loop;
					for (loop=0; loop<numHandles; loop++)
					{
						// Each entry is read as 4 bytes with its count at offset 5 + 4×entry; the
						// handle bytes are skipped, so all credits go to the single shared ACL
						// semaphore.
						Int16 completedPackets=(Int16)((data[5+loop*4]) | (data[6+loop*4]<<8));
						try 
						{
							// A release past the semaphore's maximum is logged and otherwise
							// ignored.
							AclPacketsCounter.Release(completedPackets);
						} 
						catch (SemaphoreFullException) 
						{
							Console.WriteLine(DateTime.Now.ToString()+" SemaphoreFullException in Number Of Completed Packets Event");
						}
					}
					break;
				}
				
				case 0x1B:	// Max Slots Change
				{
					// The handle starts at byte 2 and the new maximum slot count is byte 4.
					TableItem item=LinkTableFindConnectionHandle(data,2);
					if (item!=null)
						item.LmpMaxSlots=data[4];
					break;
				}
				
				case 0x38:	// Link Supervision Timeout Changed
				{
					// The handle starts at byte 2 and the new timeout is at bytes 4-5,
					// little-endian.
					TableItem item=LinkTableFindConnectionHandle(data,2);
					if (item!=null)
						item.LinkSupervisionTimeout=(UInt16)(data[4]+(data[5]<<8));
					break;
				}
				
				case 0x1C:	// Read Clock Offset Complete
				{
					break;
				}

			}
		}



#region command methods
		/// <summary>
		/// The LAP is sent as its low three bytes, little-endian; for example, 0x123456 is sent as
		/// 0x56, 0x34, 0x12.
		/// </summary>
		public int Inquiry(int lap, byte inquiryLength, byte numberOfResponses)
		{
			byte[] tmp=new byte[5];

			tmp[0]=(byte)(lap&0xff);
			tmp[1]=(byte)((lap>>8)&0xff);
			tmp[2]=(byte)((lap>>16)&0xff);
			tmp[3]=inquiryLength;
			tmp[4]=numberOfResponses;
			
			return HciCommand(0x0001,0x01,tmp);
		}

		public int CreateConnection(BthDevice btd, UInt16 packetType, byte allowRoleSwitch)
		{
			byte[] parameters=new byte[13];
			parameters[0]=btd.Address[0];
			parameters[1]=btd.Address[1];
			parameters[2]=btd.Address[2];
			parameters[3]=btd.Address[3];
			parameters[4]=btd.Address[4];
			parameters[5]=btd.Address[5];
			parameters[6]=(byte)(packetType&0xff);
			parameters[7]=(byte)((packetType>>8)&0xff);
			parameters[8]=btd.PageScanRepetitionMode;
			parameters[9]=0x00;	// this field retired in v1.2
			parameters[10]=btd.ClockOffset[0];
			parameters[11]=btd.ClockOffset[1];
			parameters[12]=allowRoleSwitch;
			
			// Stored before sending so that a failing Command Status can name this device.
			ConnectingDevice=btd;
			
			return HciCommand(0x0005,0x01,parameters);
		}

		public int Disconnect(byte[] connectionHandle, byte reason)
		{
			byte[] tmp=new byte[3];
			tmp[0]=connectionHandle[0];
			tmp[1]=connectionHandle[1];
			tmp[2]=reason;

			// The item leaves the link table on Disconnection Complete, which reports it
			return HciCommand(0x0006,0x01,tmp);
		}

		public int AcceptConnectionRequest(byte[] bd_addr, byte role)
		{
			byte[] tmp=new byte[7];
			tmp[0]=bd_addr[0];
			tmp[1]=bd_addr[1];
			tmp[2]=bd_addr[2];
			tmp[3]=bd_addr[3];
			tmp[4]=bd_addr[4];
			tmp[5]=bd_addr[5];
			tmp[6]=role;
			
			return HciCommand(0x0009,0x01,tmp);
		}
		
		public int ChangeConnectionPacketType(byte[] connectionHandle, UInt16 packetType)
		{
			byte[] tmp=new byte[4];
			tmp[0]=connectionHandle[0];
			tmp[1]=connectionHandle[1];
			tmp[2]=(byte)packetType;
			tmp[3]=(byte)(packetType>>8);
			
			return HciCommand(0x000f,0x01,tmp);
		}
		
		/// <summary>
		/// Byte 7 is sent as zero. The clock offset is copied from the device, and bit 15 is set
		/// only when either offset byte is non-zero.
		/// </summary>
		public int RemoteNameRequest(BthDevice btd)
		{
			byte[] tmp=new byte[10];

			tmp[0]=btd.Address[0];
			tmp[1]=btd.Address[1];
			tmp[2]=btd.Address[2];
			tmp[3]=btd.Address[3];
			tmp[4]=btd.Address[4];
			tmp[5]=btd.Address[5];
			tmp[6]=btd.PageScanRepetitionMode;

			// !!!! Currently there is no support for this field
			tmp[7]=0x00;	
			
			tmp[8]=btd.ClockOffset[0];
			tmp[9]=btd.ClockOffset[1];
			
			// If Clock Offset is valid
			if (btd.ClockOffset[0]!=0 || btd.ClockOffset[1]!=0)
			{
				tmp[9]|=0x80;
			}

			return HciCommand(0x0019,0x01,tmp);
		}
		
		public int ReadClockOffsetCommand(byte[] connectionHandle)
		{
			byte[] tmp=new byte[2];
			tmp[0]=connectionHandle[0];
			tmp[1]=connectionHandle[1];
			return HciCommand(0x001F,0x01,tmp);
		}
		
		
		public int WriteLinkPolicySettings(byte[] connectionHandle, byte[] linkPolicySettings)
		{
			byte[] tmp=new byte[4];
			tmp[0]=connectionHandle[0];
			tmp[1]=connectionHandle[1];
			tmp[2]=linkPolicySettings[0];
			tmp[3]=linkPolicySettings[1];
			return HciCommand(0x000d,0x02,tmp);
		}
	
		public int Reset()
		{
			return HciCommand(0x0003,0x03,null);
		}
		
		/// <summary>
		/// Sends a fixed three-byte filter parameter.
		/// </summary>
		public int SetEventFilter()
		{
			byte[] tmp=new byte[3];
			tmp[0]=0x02;
			tmp[1]=0x00;
			tmp[2]=0x01;
			return HciCommand(0x0005,0x03,tmp);
		}
		
		public int Flush(byte[] connectionHandle)
		{
			byte[] tmp=new byte[2];
			tmp[0]=connectionHandle[0];
			tmp[1]=connectionHandle[1];
			return HciCommand(0x0008,0x03,tmp);
		}
		
		/// <summary>
		/// The name field is always 248 bytes: the UTF-8 bytes of the name, cut at 248 or padded
		/// with zeros; a null or empty name sends all zeros.
		/// </summary>
		public int WriteLocalName(string name)
		{
			// make buffer. the field size has 248 octet.
			byte[] tmp=new byte[248];
			
			// encode
			if (name!=null && name.Length!=0)
			{
				byte[] str=System.Text.Encoding.UTF8.GetBytes(name);
				
				// copy
				if (str.Length>tmp.Length)
					Array.Copy(str,tmp,tmp.Length);
				else
					Array.Copy(str,tmp,str.Length);
			}
			return HciCommand(0x0013,0x03,tmp);
		}
		
		public int ReadLocalName()
		{
			return HciCommand(0x0014,0x03,null);
		}
		
		public int WritePageTimeout(UInt16 pageTimeout)
		{
			byte[] tmp=new byte[2];
			tmp[0]=(byte)(pageTimeout&0x00ff);
			tmp[1]=(byte)((pageTimeout>>8)&0x00ff);
			return HciCommand(0x0018,0x03,tmp);
		}
		
		public int WriteScanEnable(byte scanEnable)
		{
			byte[] tmp=new byte[1];
			tmp[0]=scanEnable;
			return HciCommand(0x001a,0x03,tmp);
		}
		
		public int WriteClassOfDevice(byte[] classOfDevice)
		{
			// Returns -8 unless exactly three bytes are given; the array is then sent as is.
			if (classOfDevice==null || classOfDevice.Length!=3)
				return -8;
			return HciCommand(0x0024,0x03,classOfDevice);
		}
		
		public int ReadAutomaticFlushTimeout(byte[] connectionHandle)
		{
			byte[] tmp=new byte[2];
			tmp[0]=connectionHandle[0];
			tmp[1]=connectionHandle[1];

			return HciCommand(0x0027,0x03,tmp);
		}
		
		/// <summary>
		/// The timeout is sent little-endian after the two handle bytes.
		/// </summary>
		public int WriteAutomaticFlushTimeout(byte[] connectionHandle, UInt16 flushTimeout)
		{
			byte[] tmp=new byte[4];
			tmp[0]=connectionHandle[0];
			tmp[1]=connectionHandle[1];
			tmp[2]=(byte)(flushTimeout);
			tmp[3]=(byte)(flushTimeout>>8);
			return HciCommand(0x0028,0x03,tmp);
		}

		public int ReadLinkSupervisionTimeout(byte[] connectionHandle)
		{
			byte[] tmp=new byte[2];
			tmp[0]=connectionHandle[0];
			tmp[1]=connectionHandle[1];

			return HciCommand(0x0036,0x03,tmp);
		}
		
		public int WriteLinkSupervisionTimeout(byte[] connectionHandle, UInt16 linkSupervisionTimeout)
		{
			byte[] tmp=new byte[4];
			tmp[0]=connectionHandle[0];
			tmp[1]=connectionHandle[1];
			tmp[2]=(byte)(linkSupervisionTimeout);
			tmp[3]=(byte)(linkSupervisionTimeout>>8);
			return HciCommand(0x0037,0x03,tmp);
		}
		
		public int EnhancedFlush(byte[] connectionHandle, byte packetType)
		{
			byte[] tmp=new byte[3];

			tmp[0]=connectionHandle[0];
			tmp[1]=connectionHandle[1];
			tmp[2]=packetType;

			return HciCommand(0x005f,0x03,tmp);
		}
		
		/// <summary>
		/// The result arrives later through Command Complete, which fills VersionInfomation.
		/// </summary>
		public int ReadLocalVersionInformation()
		{
			return HciCommand(0x0001,0x04,null);
		}
		
		/// <summary>
		/// Must complete before SendAclData works, because its completion creates the ACL credit
		/// semaphore and sets the packet size.
		/// </summary>
		public int ReadBufferSize()
		{
			return HciCommand(0x0005,0x04,null);
		}

		/// <summary>
		/// The address arrives through Command Complete, which fills LocalAddress and raises
		/// ReadAddressComplete.
		/// </summary>
		public int ReadBD_ADDR()
		{
			return HciCommand(0x0009,0x04,null);
		}
#endregion
	}
}
