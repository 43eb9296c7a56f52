/*
 * Reads a product element's ProductId, ProductName and Model children into a
 * DownloadCenterProduct, and returns null if any of them is unreadable.
 */
using System.Collections.Generic;
using System.Xml;
using Intel.DSADownloadCenter.Resources;

namespace Intel.DSADownloadCenter
{
    public class DownloadCenterProductController
    {

        public DownloadCenterProduct ReadDownloadCenterProductFromXml(XmlNode productXmlNode, List<string> messageList)
        { 
            var xmlController = new XmlController();
            var product = new DownloadCenterProduct();

            // A null node counts as a failure from the start. The null-conditional indexers still
            // let each field check run and add its message.
            var parsingError = productXmlNode == null;
            if (!xmlController.ReadIntValue(productXmlNode?["ProductId"], out product.ProductId))
            {
                messageList.Add(Errors.RecordIdError);
                parsingError = true;
            }
            if (!xmlController.ReadStringValue(productXmlNode?["ProductName"], out product.ProductName)) 
            {
                messageList.Add(Errors.RecordNameError);
                parsingError = true;
            }
            if (!xmlController.ReadStringValue(productXmlNode?["Model"], out product.Model))
            {
                messageList.Add(Errors.RecordNameError);
                parsingError = true;
            }
            // Every failed field has added a message before this point, so one call reports all
            // problems at once.
            return parsingError ? null : product;
        }
    }
}
