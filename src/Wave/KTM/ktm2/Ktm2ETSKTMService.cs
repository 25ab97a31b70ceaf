/*
 * SOAP client proxy for the key-archive web service, built on SoapHttpClientProtocol. Each of the
 * five operations, Upload, Download, Query, Delete and ServerInformation, has a blocking method
 * plus a Begin/End pair. Each passes its arguments as an object array to Invoke and reads the
 * reply array, where element 0 is the return value and element 1, when present, is the out
 * parameter. MpListItem and CertificateHash are the XML-serialized records that Query returns.
 */
#pragma warning disable 1591
namespace Wave.KTM.ktm2 {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.Web.Services;
    
    
    /// <summary>
    /// The binding name and namespace set the SOAP namespace every call uses, and
    /// DebuggerStepThrough makes the debugger step over these members.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ETSKTMServiceSoap", Namespace="http://ktm2.ets.galnotix.com")]
    public class ETSKTMService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public ETSKTMService() {
            // Default endpoint; assign Url after construction to reach another server.
            this.Url = "https://ktm.example/webservice/etsktmservice.asmx";
        }
        
        /// <summary>
        /// Document/literal wrapped: the argument travels inside an element named after the
        /// operation in the given namespace, and the action string must match the server's.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://ktm2.ets.galnotix.com/Upload", RequestNamespace="http://ktm2.ets.galnotix.com", ResponseNamespace="http://ktm2.ets.galnotix.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long Upload(string mpXml) {
            object[] results = this.Invoke("Upload", new object[] {
                        mpXml});
            // The reply's first element is cast to long, so a reply of another type throws
            // InvalidCastException.
            return ((long)(results[0]));
        }
        
        /// <summary>
        /// EndUpload must receive the IAsyncResult returned by BeginUpload, and it blocks until the
        /// reply has arrived.
        /// </summary>
        public System.IAsyncResult BeginUpload(string mpXml, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Upload", new object[] {
                        mpXml}, callback, asyncState);
        }
        
        public long EndUpload(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((long)(results[0]));
        }
        
        /// <summary>
        /// Invoke maps the array to elements by position, so values must be listed in the declared
        /// parameter order; the byte arrays travel as base64 text.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://ktm2.ets.galnotix.com/Download", RequestNamespace="http://ktm2.ets.galnotix.com", ResponseNamespace="http://ktm2.ets.galnotix.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long Download(string mpID, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signerCertificate, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] certifyInfo, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signature, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] parentPubKey, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] xorEncryptionKey, out string mpXml) {
            object[] results = this.Invoke("Download", new object[] {
                        mpID,
                        signerCertificate,
                        certifyInfo,
                        signature,
                        parentPubKey,
                        xorEncryptionKey});
            // Out values follow the return value in the reply array: results[1] is mpXml and
            // results[0] is the status code.
            mpXml = ((string)(results[1]));
            return ((long)(results[0]));
        }
        
        public System.IAsyncResult BeginDownload(string mpID, byte[] signerCertificate, byte[] certifyInfo, byte[] signature, byte[] parentPubKey, byte[] xorEncryptionKey, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Download", new object[] {
                        mpID,
                        signerCertificate,
                        certifyInfo,
                        signature,
                        parentPubKey,
                        xorEncryptionKey}, callback, asyncState);
        }
        
        public long EndDownload(System.IAsyncResult asyncResult, out string mpXml) {
            object[] results = this.EndInvoke(asyncResult);
            mpXml = ((string)(results[1]));
            return ((long)(results[0]));
        }
        
        /// <summary>
        /// recCount is sent as a long, and the package records come back through the out array.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://ktm2.ets.galnotix.com/Query", RequestNamespace="http://ktm2.ets.galnotix.com", ResponseNamespace="http://ktm2.ets.galnotix.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long Query(long recCount, out MpListItem[] mpList) {
            object[] results = this.Invoke("Query", new object[] {
                        recCount});
            mpList = ((MpListItem[])(results[1]));
            return ((long)(results[0]));
        }
        
        public System.IAsyncResult BeginQuery(long recCount, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Query", new object[] {
                        recCount}, callback, asyncState);
        }
        
        public long EndQuery(System.IAsyncResult asyncResult, out MpListItem[] mpList) {
            object[] results = this.EndInvoke(asyncResult);
            mpList = ((MpListItem[])(results[1]));
            return ((long)(results[0]));
        }
        
        /// <summary>
        /// Deletes several packages in one request, each named by its UUID text.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://ktm2.ets.galnotix.com/Delete", RequestNamespace="http://ktm2.ets.galnotix.com", ResponseNamespace="http://ktm2.ets.galnotix.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long Delete(string[] mpUuidList) {
            object[] results = this.Invoke("Delete", new object[] {
                        mpUuidList});
            return ((long)(results[0]));
        }
        
        public System.IAsyncResult BeginDelete(string[] mpUuidList, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Delete", new object[] {
                        mpUuidList}, callback, asyncState);
        }
        
        public long EndDelete(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((long)(results[0]));
        }
        
        /// <summary>
        /// Takes no arguments, hence the empty array, and returns the reply's string.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://ktm2.ets.galnotix.com/ServerInformation", RequestNamespace="http://ktm2.ets.galnotix.com", ResponseNamespace="http://ktm2.ets.galnotix.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ServerInformation() {
            object[] results = this.Invoke("ServerInformation", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginServerInformation(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ServerInformation", new object[0], callback, asyncState);
        }
        
        public string EndServerInformation(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
    }

    /// <summary>
    /// Public fields map to XML elements of the same names in the service namespace; uploadTime and
    /// dataSize are read as an XML date-time and a long.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ktm2.ets.galnotix.com")]
    public class MpListItem {
        
        public string pkgID;
        
        public string description;
        
        public System.DateTime uploadTime;
        
        public long dataSize;
        
        public string keyUUID;
        
        public string userName;
        
        public string parentUUID;
        
        /// <summary>
        /// Null entries in certHashList are not written as nil elements.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public CertificateHash[] certHashList;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ktm2.ets.galnotix.com")]
    public class CertificateHash {
        
        /// <summary>
        /// The hash bytes travel as base64 text in the XML.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] hashValue;
    }
}
#pragma warning restore 1591
