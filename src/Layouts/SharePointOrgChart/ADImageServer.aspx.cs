/*
 * Serves a picture, looked up by the DN query parameter, as a PNG image. When a Debug parameter is
 * present it instead writes a text trace of the same lookup steps. Both paths build a delegate
 * that creates an ActiveDirectorySource, fetches the picture bytes and decodes them with
 * System.Drawing, then run that delegate through SPSecurity.RunWithElevatedPrivileges. Failures
 * are reported as short text markers in the response rather than as exceptions: one marker for
 * errors inside the delegate and another for errors around it.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using SharePointOrgChart.OrgChart;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Drawing;
using System.IO;
using SharePointOrgChart.Common;
using SharePointOrgChart.UserProfileIntegration;

namespace SharePointOrgChart.Layouts.SharePointOrgChart
{
    public class ADImageServer : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string debug = Request["Debug"];
            // Any non-blank Debug value sends the whole request down the diagnostic path, so that
            // request produces no image.
            if (debug.IsSet())
            {
                generateDebugInfo();
                return;
            }


            try
            {
                Microsoft.SharePoint.SPSecurity.CodeToRunElevated elevatedSnippet = null;
                string DN = Request["DN"];
                // A missing or blank DN ends the handler before the response is cleared, so the
                // page's normal output is left as it is.
                if (DN.NotSet())
                {
                    return;
                }
                // Clearing and buffering before setting the PNG content type means only the bytes
                // the delegate writes make up the body.
                Response.Clear();
                Response.Buffer = true;
                Response.ContentType = "image/png";

                elevatedSnippet = delegate
                {
                    ActiveDirectorySource activeDirectorySource = new ActiveDirectorySource();
                    try
                    {
                        // A null result is handled as "no picture" in the else branch rather than
                        // as an error.
                        byte[] bytes = activeDirectorySource.GetPictureBytes(DN);
                        if (bytes != null)
                        {
                            // Re-encoding through Bitmap turns whatever image format the stored
                            // bytes use into PNG; bytes that do not decode throw and land in the
                            // inner catch.
                            using (Bitmap bitmap = new Bitmap(new MemoryStream(bytes)))
                            {
                                using (MemoryStream stream = new MemoryStream())
                                {
                                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                                    stream.WriteTo(Response.OutputStream);
                                }
                            }

                            // Flushing sends the buffered image, and SuppressContent then keeps
                            // the page's own markup from being sent after it.
                            Response.Flush();
                            Response.SuppressContent = true;
                        }
                        else
                        {
                            // With no picture, nothing is written to the body and CompleteRequest
                            // ends the pipeline early, so the client gets a PNG-typed response
                            // with an empty body.
                            Response.Write("");
                            System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
                        }
                    }
                    catch (Exception)
                    {
                        // The marker is written, then content suppression and CompleteRequest stop
                        // any further page output.
                        Response.Write("Inner Exception");
                        Response.SuppressContent = true;
                        System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
                    }
                };
                // Runs the delegate synchronously under SharePoint's elevated identity; exceptions
                // the delegate does not catch reach the outer catch.
                SPSecurity.RunWithElevatedPrivileges(elevatedSnippet);
            }
            catch (Exception)
            {
                // Any buffered output is discarded and replaced by a plain marker.
                Response.Clear();
                Response.Write("OuterException");
                System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
        }

        /// <summary>
        /// Follows Page_Load step by step but writes a progress line after each stage, so the last
        /// line in the response shows how far the lookup got.
        /// </summary>
        private void generateDebugInfo()
        {
            try
            {
                Microsoft.SharePoint.SPSecurity.CodeToRunElevated elevatedSnippet = null;
                string DN = Request["DN"];
                if (DN.NotSet())
                {
                    Response.Write("DN is not set ... can do no more");
                    System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
                    return;
                }
                Response.Clear();
                Response.Buffer = true;
                Response.Write("Cleared Buffer<br/>");

                elevatedSnippet = delegate
                {
                    ActiveDirectorySource activeDirectorySource = new ActiveDirectorySource();
                    Response.Write("Created ADS<br/>");
                    try
                    {
                        byte[] bytes = activeDirectorySource.GetPictureBytes(DN);
                        if (bytes != null)
                        {
                            // Reports the number of bytes the lookup returned.
                            Response.Write("Read Picture:<br/>" + bytes.Length);
                            try
                            {
                                using (Bitmap bitmap = new Bitmap(new MemoryStream(bytes)))
                                {
                                    using (MemoryStream stream = new MemoryStream())
                                    {
                                        // The bitmap is saved as JPEG into a stream that is never
                                        // written to the response; this only checks that the bytes
                                        // decode and re-encode.
                                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                                        Response.Write("Wrote picture to memory Output Stream<br/>");
                                    }
                                }
                            }
                            catch (Exception fx)
                            {
                                // Decode failures are caught here, so the trace still reaches the
                                // flush instead of jumping to the inner catch.
                                Response.Write("Failed to create Image : " + fx.Message + "<br/>");
                            }
                            Response.Flush();
                        }
                        else
                        {
                            Response.Write("");
                            System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
                        }
                    }
                    catch (Exception)
                    {
                        Response.Write("Inner Exception");
                        System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
                    }
                };
                SPSecurity.RunWithElevatedPrivileges(elevatedSnippet);
            }
            catch (Exception)
            {
                Response.Clear();
                Response.Write("OuterException");
                System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
        }

    }
}
