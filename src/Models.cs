/*
 * Declares the two fixed-layout records that carry a sales invoice and its sale items, with each
 * string marshalled as a fixed-size inline character buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace SageLink
{
    /// <summary>
    /// Structure describing a sale item
    /// </summary>
    public struct InvoiceItemStruct
    {
        public Int32 nSize;
        /// <summary>
        /// ByValTStr reserves SizeConst characters including the terminating null, so this field
        /// holds at most 20 characters and longer text is truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
        public String szSageCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
        public String szItemText;
        public Int32 lQty;
        public Int32 lValue;
        public Int32 nTax;
        public Int32 lTaxAmt;
        public Int32 nFile;
        public Int32 nRecord;
    }


    /// <summary>
    /// Structure describing a sales invoice to output to sage files
    /// </summary>
    public struct InvoiceStruct
    {
        public Int32 nSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
        public string szSageRef;
        public Int32 lAccAdj;
        public Int32 lSaleTotal;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
        public String szDate;
        /// <summary>
        /// The date buffer keeps 10 characters and this time buffer 5, since one slot in each goes
        /// to the null terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
        public String szTime;
        public Int32 lSaleID;
        public Int32 lCustHeaderID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
        public String szClerkName;
        public Int32 nCustomerNumber;
        public Int32 nDeptRecs;
        public Int32 nFixedRecs;
    }
}
