/*
 * Fetches orders and their lines from a REST endpoint and passes them, one order line at a time,
 * to a SQL Server stored procedure, from a small window that shows the clock and the last outcome.
 * Load runs one download on the UI thread, then waits a minute and closes the form. The JSON reply
 * is deserialized into Root, Responses and OrderLine, and each order's header fields are repeated
 * on every call made for its lines. The URL, headers and database credentials come from
 * appSettings, and failures are reported through message boxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using RestSharp;

namespace ObnoNo
{
    /// <summary>
    /// Top level of the JSON reply; the Title attribute only labels generated schemas and does not
    /// change how Newtonsoft matches properties, which it does by name, ignoring case.
    /// </summary>
    [JsonObject(Title = "Root")]
    public class Root
    {
        public string status { get; set; }
        /// <summary>
        /// Holds the orders; in the reply that reports nothing to send, this key carries a string
        /// instead, which is why that reply is matched as text before deserializing.
        /// </summary>
        public List<Responses> response { get; set; }
    }

    /// <summary>
    /// One order with its customer, shipping, totals and payment data plus its lines; each property
    /// is read once per line and passed unchanged to the stored procedure.
    /// </summary>
    [JsonObject(Title = "Responses")]
    public class Responses
    {
        public string Partner { get; set; }
        public string partner_address { get; set; }
        public string partner_vat { get; set; }
        public string partner_doc { get; set; }
        public string partner_phone { get; set; }
        public string partner_email { get; set; }
        public string partner_city { get; set; }
        public string order_number { get; set; }
        public string trackings { get; set; }
        public string shipping_address { get; set; }
        public string date_order { get; set; }
        /// <summary>
        /// JSON numbers land in doubles and reach SQL as float, the type AddWithValue infers from
        /// double.
        /// </summary>
        public double subtotal { get; set; }
        public double amount_tax { get; set; }
        public double total { get; set; }
        public double total_weight { get; set; }
        public string payment_date { get; set; }
        public string payment { get; set; }
        public string how_find_us { get; set; }
        public List<OrderLine> order_lines { get; set; }
    }

    /// <summary>
    /// A single product line; one stored procedure call is made for each instance.
    /// </summary>
    [JsonObject(Title = "OrderLine")]
    public class OrderLine
    {
        public string product { get; set; }
        public string notes { get; set; }
        public double quantity { get; set; }
        public double subtotal { get; set; }
        public double price_tax { get; set; }
    }


    public class EBox : Form
    {
        private IContainer components;
        private Label lblMostrarHoraActual;
        private Label lblHoraActual;
        /// <summary>
        /// Enabled in the designer code with the default interval, so it refreshes the clock label
        /// several times a second.
        /// </summary>
        private System.Windows.Forms.Timer tmrHoraActual;
        /// <summary>
        /// Its Tick reruns the download, but the designer code does not enable it.
        /// </summary>
        private System.Windows.Forms.Timer tmrHoraMonitoreo;
        private Label lblHoraMonitoreo;

        public EBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// async void fits the EventHandler signature; the download runs synchronously first, so
        /// the window is unresponsive until it finishes, then the await frees the UI for sixty
        /// seconds before Close ends the form.
        /// </summary>
        private async void EBox_Load(object sender, EventArgs e)
        {
            DescargarFacturas();
            await Task.Delay(60000);
            Close();
        }

        /// <summary>
        /// Runs one fetch-and-store pass: fetch, reject failed replies, skip the no-data reply,
        /// deserialize, then walk orders and their lines.
        /// </summary>
        private void DescargarFacturas()
        {
            try
            {
                // Sets the protocol for every later connection in the process, not just this
                // request, so it has to run before Execute.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var client = new RestClient(ConfigurationManager.AppSettings["SalesUrl"]);

                var request = new RestRequest(Method.GET);
                request.AddHeader("Authorization", ConfigurationManager.AppSettings["SalesAuthorization"]);
                request.AddHeader("Cookie", ConfigurationManager.AppSettings["SalesCookie"]);
                // Execute does not throw on a network failure or an HTTP error; such a reply is
                // thrown here for the general error below, not read as an empty list of notes.
                IRestResponse response = client.Execute(request);
                if (!response.IsSuccessful)
                {
                    throw response.ErrorException ?? new WebException(response.StatusDescription);
                }

                // The match is exact: the same message with other spacing or key order goes on to
                // DeserializeObject, which fails because response is not an array, and the general
                // handler reports it.
                if (response.Content != "{\"status\": \"OK\", \"response\": \"No se encontraron notas de ventas sin sincronizar\"}")
                {
                    Root root = JsonConvert.DeserializeObject<Root>(response.Content);
                    // DeserializeObject yields null for an empty body or the literal null.
                    if (root != null)
                    {
                        List<Responses> responses = root.response;
                        // A reply without a response array leaves this null, so Count throws and
                        // the outer handler stops the pass.
                        int count = responses.Count();
                        for (int a = 0; a < count; a++)
                        {
                            string Partner = responses[a].Partner;
                            string partner_address = responses[a].partner_address;
                            string partner_vat = responses[a].partner_vat;
                            string partner_doc = responses[a].partner_doc;
                            string partner_phone = responses[a].partner_phone;
                            string partner_email = responses[a].partner_email;
                            string partner_city = responses[a].partner_city;
                            string order_number = responses[a].order_number;
                            string trackings = responses[a].trackings;
                            string shipping_address = responses[a].shipping_address;
                            string date_order = responses[a].date_order.ToString();
                            double subtotal = responses[a].subtotal;
                            double amount_tax = responses[a].amount_tax;
                            double total = responses[a].total;
                            double total_weight = responses[a].total_weight;
                            string payment_date = responses[a].payment_date;
                            string payment = responses[a].payment;
                            string how_find_us = responses[a].how_find_us;

                            // An order with no lines sends nothing; one with three lines makes
                            // three calls, each repeating the header values.
                            int lineCount = responses[a].order_lines.Count();
                            for (int b = 0; b < lineCount; b++)
                            {
                                string product = responses[a].order_lines[b].product;
                                string notes = responses[a].order_lines[b].notes;
                                double quantity = responses[a].order_lines[b].quantity;
                                double subtotalL = responses[a].order_lines[b].subtotal;
                                double price_tax = responses[a].order_lines[b].price_tax;

                                // Rebuilt for each line, so every line opens and closes its own
                                // connection to the CRM catalog.
                                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
                                {
                                    DataSource = ConfigurationManager.AppSettings["DataSource"],
                                    InitialCatalog = "CRM",
                                    UserID = ConfigurationManager.AppSettings["UserID"],
                                    Password = ConfigurationManager.AppSettings["Password"]
                                };
                                using (SqlConnection dbConn = new SqlConnection(builder.ConnectionString))
                                {
                                    // This inner handler keeps one failed line from stopping the
                                    // rest: it shows a modal box, and the loop then moves to the
                                    // next line.
                                    try
                                    {
                                        dbConn.Open();

                                        SqlCommand cmd = new SqlCommand("CRM.dbo.RecibeFacturaEbox")
                                        {
                                            CommandType = CommandType.StoredProcedure
                                        };
                                        cmd.Parameters.AddWithValue("@partner", Partner);
                                        cmd.Parameters.AddWithValue("@partner_address", partner_address);
                                        cmd.Parameters.AddWithValue("@partner_vat", partner_vat);
                                        cmd.Parameters.AddWithValue("@partner_doc ", partner_doc);
                                        cmd.Parameters.AddWithValue("@partner_phone", partner_phone);
                                        cmd.Parameters.AddWithValue("@partner_email", partner_email);
                                        cmd.Parameters.AddWithValue("@partner_city", partner_city);
                                        cmd.Parameters.AddWithValue("@order_number", order_number);
                                        cmd.Parameters.AddWithValue("@traking", trackings);
                                        cmd.Parameters.AddWithValue("@shipping_address", shipping_address);
                                        cmd.Parameters.AddWithValue("@date_order", date_order);
                                        cmd.Parameters.AddWithValue("@subtotal", subtotal);
                                        cmd.Parameters.AddWithValue("@amount_tax", amount_tax);
                                        cmd.Parameters.AddWithValue("@total", total);
                                        cmd.Parameters.AddWithValue("@total_weight", total_weight);
                                        cmd.Parameters.AddWithValue("@payment_date", payment_date);
                                        cmd.Parameters.AddWithValue("@payment", payment);
                                        cmd.Parameters.AddWithValue("@how_find_us", how_find_us);
                                        cmd.Parameters.AddWithValue("@product", product);
                                        cmd.Parameters.AddWithValue("@notes", notes);
                                        cmd.Parameters.AddWithValue("@quantity", quantity);
                                        cmd.Parameters.AddWithValue("@subtotalL", subtotalL);
                                        cmd.Parameters.AddWithValue("@price_tax", price_tax);
                                        cmd.Connection = dbConn;
                                        // Zero removes the timeout, so a stalled procedure blocks
                                        // the UI thread indefinitely.
                                        cmd.CommandTimeout = 0;
                                        // The returned rows are not read; the call only serves to
                                        // run the procedure.
                                        cmd.ExecuteReader();

                                        dbConn.Close();
                                        // Overwritten after every successful line, so it shows the
                                        // outcome of the last call, not a count.
                                        lblHoraMonitoreo.Text = "Se enviaron las facturas a la BD";

                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show(ex + "Conexión incorrecta");
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        lblHoraMonitoreo.Text = "No hay facturas para descargar";
                    }
                }
                else
                {
                    lblHoraMonitoreo.Text = "No hay facturas para descargar";
                }
            }
            catch (Exception ex)
            {
                // Any error outside the per-line handler ends the pass here and skips the
                // remaining orders; the box blocks until dismissed, which delays the one-minute
                // close.
                MessageBox.Show(ex + "Error, excepcion general");
            }
        }

        private void tmrHoraActual_Tick(object sender, EventArgs e)
        {
            // 24-hour format, for example 14:05:09.
            this.lblMostrarHoraActual.Text = DateTime.Now.ToString("HH:mm:ss");
        }

        private void tmrHoraMonitoreo_Tick(object sender, EventArgs e)
        {
            DescargarFacturas();
        }

        /// <summary>
        /// The components container owns both timers, so disposing it stops and releases them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout that also wires the Load handler and both timer Tick handlers, so
        /// renaming those methods must be mirrored here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(EBox));
            this.lblMostrarHoraActual = new Label();
            this.lblHoraActual = new Label();
            this.tmrHoraActual = new System.Windows.Forms.Timer(this.components);
            this.tmrHoraMonitoreo = new System.Windows.Forms.Timer(this.components);
            this.lblHoraMonitoreo = new Label();
            this.SuspendLayout();
            // 
            // lblMostrarHoraActual
            // 
            this.lblMostrarHoraActual.AutoSize = true;
            this.lblMostrarHoraActual.Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblMostrarHoraActual.Location = new Point(147, 9);
            this.lblMostrarHoraActual.Name = "lblMostrarHoraActual";
            this.lblMostrarHoraActual.Size = new Size(103, 29);
            this.lblMostrarHoraActual.TabIndex = 12;
            this.lblMostrarHoraActual.Text = "00:00:00";
            // 
            // lblHoraActual
            // 
            this.lblHoraActual.AutoSize = true;
            this.lblHoraActual.Location = new Point(75, 19);
            this.lblHoraActual.Name = "lblHoraActual";
            this.lblHoraActual.Size = new Size(66, 13);
            this.lblHoraActual.TabIndex = 11;
            this.lblHoraActual.Text = "Hora Actual:";
            // 
            // tmrHoraActual
            // 
            this.tmrHoraActual.Enabled = true;
            this.tmrHoraActual.Tick += new EventHandler(this.tmrHoraActual_Tick);
            // 
            // tmrHoraMonitoreo
            // 
            this.tmrHoraMonitoreo.Tick += new EventHandler(this.tmrHoraMonitoreo_Tick);
            // 
            // lblHoraMonitoreo
            // 
            this.lblHoraMonitoreo.AutoSize = true;
            this.lblHoraMonitoreo.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblHoraMonitoreo.ForeColor = Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(192)))));
            this.lblHoraMonitoreo.Location = new Point(63, 48);
            this.lblHoraMonitoreo.Name = "lblHoraMonitoreo";
            this.lblHoraMonitoreo.Size = new Size(187, 20);
            this.lblHoraMonitoreo.TabIndex = 14;
            this.lblHoraMonitoreo.Text = "Descargar facturas EBox";
            // 
            // EBox
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(309, 84);
            this.Controls.Add(this.lblHoraMonitoreo);
            this.Controls.Add(this.lblMostrarHoraActual);
            this.Controls.Add(this.lblHoraActual);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "EBox";
            this.Text = "FrmEBox";
            this.Load += new EventHandler(this.EBox_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
