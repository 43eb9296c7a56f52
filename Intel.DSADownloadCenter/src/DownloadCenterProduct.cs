/*
 * Holds the fields read from a product lookup by alias.
 */
using System;

namespace Intel.DSADownloadCenter
{
    public class DownloadCenterProduct
    {
        public string Model;

        public Int32? ProductId;

        public string ProductName;
    }
}
