/*
 * Decodes a format-progress payload into a FormatStatus by reading each field in turn from an
 * RcpInputStream, turning the address, target index and LUN into display strings, and logging the
 * result. It also declares VServerException and two subclasses that carry no data of their own.
 */
using System;
using Britetec.RcpPlus;
using Britetec.Util;

namespace Britetec.SystemData
{
   /// <summary>
   /// A format-progress report decoded from an RCP+ payload in this field order: step, status,
   /// progress, IPv4 address, target index, LUN, error code, reserved.
   /// </summary>
   public class FormatStatus
   {
      // sender
      object m_sender;

      // rcp+ header
      RcpHeader m_hdr;

      // parameters
      ushort m_step;
      ushort m_status;
      ushort m_progress;
      uint m_ip_digit;
      string m_ip;
      ushort m_target_idx_digit;
      string m_target_idx;
      ushort m_lun_digit;
      string m_lun;
      byte m_errorcode;
      byte m_reserved;
      
      // public
      public Format_Step Step { get { return (Format_Step)m_step; } }
      /// <summary>
      /// The cast does not check the raw value, so a code with no named member comes back as an
      /// unnamed enum value.
      /// </summary>
      public Format_Status Status { get { return (Format_Status)m_status; } }
      public ushort Progress { get { return m_progress; } }
      public string IP { get { return m_ip; } }
      public string TargetID { get { return m_target_idx; } }
      public string LunID { get { return m_lun; } }
      public byte ErrorCode { get { return m_errorcode; } }

      public FormatStatus(object sender, RcpHeader hdr, RcpInputStream ris)
      {
        // A short or broken payload is only logged; the fields not read yet keep their defaults
        // and m_ip may stay null.
        try
        {
          m_sender = sender;
          m_hdr = hdr;
          // Each read moves the stream forward, so these calls must keep the payload order; moving
          // one shifts every field after it.
          m_step = ris.readOctet();
          m_status = ris.readOctet();
          m_progress = ris.readUShort();
          m_ip_digit = ris.readULong();
          m_ip = GetIpAddressString(m_ip_digit);
          m_target_idx_digit = ris.readOctet();
          m_target_idx = m_target_idx_digit.ToString();
          m_lun_digit = ris.readOctet();
          m_lun = m_lun_digit.ToString();
          m_errorcode = ris.readOctet();
          // m_reserved is read only to use up its octet, and no property exposes it.
          m_reserved = ris.readOctet();
          Logger.Log("EventDataClasses","FormatStatus: IP: "+m_ip+" TargetID: "+m_target_idx+" LunID: "+m_lun);
        }
        catch (Exception e)
        {
          Logger.Log("EventDataClasses", "FormatStatus: Error: " + e);
        }
      }

      private string GetIpAddressString(uint addr)
      {
         // The most significant byte comes first, so 0xC0A80001 gives 192.168.0.1.
         string result = ((addr & 0xff000000)>>24).ToString();
         result = result + "." + ((addr & 0x00ff0000)>>16).ToString();
         result = result + "." + ((addr & 0x0000ff00)>>8).ToString();
         result = result + "." + (addr & 0x000000ff).ToString();
         return result;
      }

   }

}
   namespace Britetec.SystemData
{

   /// <summary>
   /// Base type for the two exceptions below, and none of the three sets a message.
   /// </summary>
   public class VServerException : ApplicationException
   {
      public VServerException(): base() {}
   }

   public class UnknownPathException : VServerException
   {
      public UnknownPathException() : base() { }
   }
   public class NoPrivilegeException : VServerException
   {
      public NoPrivilegeException() : base() { }
   }
}
