/*
 * Shows the signature history as a window with three count cards, a column chart of the last
 * twelve months and a list of recent entries. When the form loads it shows the logo, then
 * LoadDataAsync opens the history database on a worker thread, restores receipts into it and reads
 * the stats, monthly counts and up to 100 history rows into fields. Back on the UI thread,
 * LoadStats, LoadChart and LoadHistory draw the controls from those fields. RefreshData repeats
 * the load, and the loading flag skips a request while one is still running.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms.DataVisualization.Charting;
using DesktopPdfSigner.Data;
using DesktopPdfSigner.DTO;
using DesktopPdfSigner.Infrastructure;

namespace DesktopPdfSigner
{
    public class DashboardForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Panel panelHeader;
        private Button btnGeri;
        private Label lblBaslik;
        private PictureBox picLogo;
        
        // İstatistik kartları
        private Panel panelStats;
        private Panel panelCardTotal;
        private Label lblTotalTitle;
        private Label lblTotalValue;
        private Panel panelCardToday;
        private Label lblTodayTitle;
        private Label lblTodayValue;
        private Panel panelCardMonth;
        private Label lblMonthTitle;
        private Label lblMonthValue;
        
        // Grafik paneli
        private Panel panelChart;
        private Label lblChartTitle;
        private Chart chartMonthly;
        
        // Geçmiş listesi
        private Panel panelHistory;
        private Label lblHistoryTitle;
        private ListView listViewHistory;
        private ColumnHeader colTarih;
        private ColumnHeader colRaporKodu;
        private ColumnHeader colDosya;
        private ColumnHeader colProje;
        private ColumnHeader colFirma;
        private ColumnHeader colDurum;
        
        /// <summary>
        /// Set on the worker thread in LoadDataAsync; it stays null until the first load gets that
        /// far.
        /// </summary>
        private SignatureHistoryDb _historyDb;
        private int _userId;
        /// <summary>
        /// These three fields are filled together by one background load and only read by the
        /// drawing methods after it finishes.
        /// </summary>
        private List<MonthlyData> loadedMonths = new List<MonthlyData>();
        private List<SignatureHistoryItem> loadedHistory = new List<SignatureHistoryItem>();
        private DashboardStats loadedStats;
        /// <summary>
        /// Read and written only on the UI thread, before and after the await, so overlapping loads
        /// are refused without a lock.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Passes the signing scope only in detay mode; in other modes the database is created with
        /// null for both arguments.
        /// </summary>
        private Func<SignatureHistoryDb> historyFactory = delegate
        {
            return new SignatureHistoryDb(
                RuntimeSiteConfig.IsDetay ? SigningPaths.Scope : null,
                null
            );
        };
        private Func<ReceiptStore> receiptStoreFactory = delegate { return new ReceiptStore(null); };
        private const string LOGO_FILE = "renkli-vizyon.png";
        
        public DashboardForm()
        {
            InitializeComponent();
            lblBaslik.Text = "İmza geçmişi";
            chartMonthly.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            listViewHistory.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            ClientSize = new Size(1040, 680);
            MinimumSize = new Size(960, 640);
            // The designer builds six columns, so inserting at index 1 gives seven in this order:
            // date, Rapor ID, report code, file, project, company, status. The width indexes below
            // and the sub-item order in LoadHistory depend on it.
            listViewHistory.Columns.Insert(1, new ColumnHeader
            {
                Text = "Rapor ID", Width = 80
            });
            listViewHistory.Columns[2].Width = 125;
            listViewHistory.Columns[3].Width = 160;
            listViewHistory.Columns[4].Width = 115;
            listViewHistory.Columns[5].Width = 110;
            listViewHistory.Columns[6].Width = 250;
            
            if (SessionManager.IsLoggedIn && SessionManager.CurrentSession != null)
            {
                // In detay mode the id stays 0. Otherwise it is the logged-in user's id, which is
                // passed to every history query. With no session it also stays 0 and the title
                // keeps its designer text.
                _userId = RuntimeSiteConfig.IsDetay ? 0 : SessionManager.CurrentSession.UserId;
                Text = "Vizyon Bireysel İmza | İmza geçmişi · bu bilgisayarda kayıtlı işlemler";
            }
        }
        
        /// <summary>
        /// The logo is loaded first so it appears while the data is still loading.
        /// </summary>
        private async void DashboardForm_Load(object sender, EventArgs e)
        {
            LoadLogo();
            await LoadDataAsync();
        }
        
        private void LoadLogo()
        {
            try
            {
                string logoPath = Path.Combine(Application.StartupPath, LOGO_FILE);
                if (File.Exists(logoPath))
                {
                    // Image.FromFile keeps the file open while the image lives; Dispose releases
                    // it. If the file is missing or unreadable, the box stays empty.
                    picLogo.Image = Image.FromFile(logoPath);
                }
            }
            catch
            {
            }
        }
        
        private void LoadStats()
        {
            try
            {
                if (_historyDb == null)
                {
                    lblTotalValue.Text = "0";
                    lblTodayValue.Text = "0";
                    lblMonthValue.Text = "0";
                    return;
                }
                
                // A null result falls back to a default DashboardStats.
                var stats = loadedStats ?? new DashboardStats();
                
                // "N0" adds the culture's group separator and no decimals, so 12345 shows as
                // "12.345" under Turkish settings.
                lblTotalValue.Text = stats.TotalSignatures.ToString("N0");
                lblTodayValue.Text = stats.TodayCount.ToString("N0");
                lblMonthValue.Text = stats.MonthCount.ToString("N0");
            }
            catch (Exception)
            {
                lblTotalValue.Text = "0";
                lblTodayValue.Text = "0";
                lblMonthValue.Text = "0";
            }
        }
        
        private void LoadChart()
        {
            try
            {
                // Each call rebuilds the chart from scratch, so a refresh does not stack extra
                // areas or series.
                chartMonthly.Series.Clear();
                chartMonthly.ChartAreas.Clear();
                chartMonthly.Legends.Clear();
                
                // Chart area
                var chartArea = new ChartArea("MainArea");
                chartArea.BackColor = Color.FromArgb(30, 30, 30);
                chartArea.AxisX.LabelStyle.ForeColor = Color.White;
                chartArea.AxisY.LabelStyle.ForeColor = Color.White;
                chartArea.AxisX.LineColor = Color.FromArgb(60, 60, 60);
                chartArea.AxisY.LineColor = Color.FromArgb(60, 60, 60);
                chartArea.AxisX.MajorGrid.LineColor = Color.FromArgb(40, 40, 40);
                chartArea.AxisY.MajorGrid.LineColor = Color.FromArgb(40, 40, 40);
                chartArea.AxisX.MajorTickMark.LineColor = Color.FromArgb(60, 60, 60);
                chartArea.AxisY.MajorTickMark.LineColor = Color.FromArgb(60, 60, 60);
                chartMonthly.ChartAreas.Add(chartArea);
                
                // Veri serisi
                var series = new Series("ImzaSayisi");
                series.ChartType = SeriesChartType.Column;
                series.Color = Color.FromArgb(0, 122, 204);
                series.BorderWidth = 0;
                
                // Son 12 aya göre grafik (eksik aylar 0)
                DateTime now = DateTime.Now;
                // Walks from eleven months back to the current month, oldest first. If the current
                // month is March, i = 11 gives April of the previous year and i = 0 gives March.
                // AddMonths handles the year change. A month with no row is drawn as 0.
                for (int i = 11; i >= 0; i--)
                {
                    DateTime targetDate = now.AddMonths(-i);
                    int year = targetDate.Year;
                    int month = targetDate.Month;
                    
                    var data = loadedMonths.Find(m => m.Year == year && m.Month == month);
                    int count = data?.Count ?? 0;
                    string monthName = GetMonthName(month);
                    
                    series.Points.AddXY(monthName, count);
                }
                
                chartMonthly.Series.Add(series);
            }
            catch (Exception)
            {
            }
        }
        
        private string GetMonthName(int month)
        {
            // The empty first entry lets the month number (1–12) be used as the index directly.
            string[] names = { "", "Oca", "Sub", "Mar", "Nis", "May", "Haz", "Tem", "Agu", "Eyl", "Eki", "Kas", "Ara" };
            if (month < 1 || month > 12) return "";
            return names[month];
        }
        
        private void LoadHistory()
        {
            try
            {
                // Any failure inside the loop is swallowed, so the list keeps whatever rows were
                // added before it.
                listViewHistory.Items.Clear();
                
                foreach (var item in loadedHistory)
                {
                    var listItem = new ListViewItem(item.SignedAtFormatted);
                    listItem.SubItems.Add(item.FormId.ToString());
                    // A blank report code shows a placeholder. Null file, project or company
                    // values show "-".
                    listItem.SubItems.Add(
                        string.IsNullOrWhiteSpace(item.RaporCode)
                            ? "Sunucu iletmedi"
                            : item.RaporCode
                    );
                    listItem.SubItems.Add(item.FileName ?? "-");
                    listItem.SubItems.Add(item.ProjectName ?? "-");
                    listItem.SubItems.Add(item.CompanyName ?? "-");
                    listItem.SubItems.Add(item.StatusText);
                    
                    // Durum rengi
                    if (item.Status == "success")
                    {
                        listItem.ForeColor = Color.FromArgb(0, 200, 83);
                    }
                    else
                    {
                        listItem.ForeColor = item.Status.StartsWith("pending_")
                            ? Color.FromArgb(255, 190, 75)
                            : Color.FromArgb(255, 100, 100);
                    }
                    
                    listViewHistory.Items.Add(listItem);
                }
                
                // A single grey placeholder row stands in for an empty history.
                if (loadedHistory.Count == 0)
                {
                    var emptyItem = new ListViewItem("Henuz imza kaydi yok");
                    emptyItem.ForeColor = Color.FromArgb(100, 100, 100);
                    listViewHistory.Items.Add(emptyItem);
                }
            }
            catch (Exception)
            {
            }
        }
        
        private void btnGeri_Click(object sender, EventArgs e)
        {
            // Returns OK to a ShowDialog caller before closing.
            DialogResult = DialogResult.OK;
            Close();
        }

        private async Task LoadDataAsync()
        {
            if (loading) return;
            loading = true;
            string scope = RuntimeSiteConfig.IsDetay ? SigningPaths.Scope : "";
            try
            {
                // All database work runs off the UI thread. The drawing calls below run after the
                // await, back on the UI thread.
                await Task.Run(delegate
                {
                    _historyDb = historyFactory();
                    _historyDb.RestoreReceipts(receiptStoreFactory());
                    loadedStats = _historyDb.GetStats(_userId);
                    loadedMonths = _historyDb.GetMonthlyData(12, _userId);
                    loadedHistory = _historyDb.GetHistory(100, _userId);
                });
                // The user may close the form while the worker runs. Its controls must not be
                // touched after that.
                if (IsDisposed || Disposing) return;
                LoadStats();
                LoadChart();
                LoadHistory();
            }
            catch
            {
                // Any failure during opening, restoring or reading, or while drawing the results,
                // ends up here.
                if (IsDisposed) return;
                Text = "İmza geçmişi okunamadı";
                listViewHistory.Items.Clear();
                listViewHistory.Items.Add("Geçmiş veritabanı açılamadı. Güncel kurulumu çalıştırın.");
            }
            finally
            {
                // Cleared even on failure, so a later RefreshData can try again.
                loading = false;
            }
        }

        /// <summary>
        /// Async void: callers get control back at once and cannot await the result. A call made
        /// during a running load does nothing.
        /// </summary>
        public async void RefreshData()
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The logo image is not held in components, so it is released here. This also frees
            // the logo file.
            if (disposing) picLogo?.Image?.Dispose();
            base.Dispose(disposing);
        }
        
        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout. The constructor later changes the size, title, anchors and columns set
        /// here.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.btnGeri = new System.Windows.Forms.Button();
            this.lblBaslik = new System.Windows.Forms.Label();
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.panelStats = new System.Windows.Forms.Panel();
            this.panelCardMonth = new System.Windows.Forms.Panel();
            this.lblMonthValue = new System.Windows.Forms.Label();
            this.lblMonthTitle = new System.Windows.Forms.Label();
            this.panelCardToday = new System.Windows.Forms.Panel();
            this.lblTodayValue = new System.Windows.Forms.Label();
            this.lblTodayTitle = new System.Windows.Forms.Label();
            this.panelCardTotal = new System.Windows.Forms.Panel();
            this.lblTotalValue = new System.Windows.Forms.Label();
            this.lblTotalTitle = new System.Windows.Forms.Label();
            this.panelChart = new System.Windows.Forms.Panel();
            this.lblChartTitle = new System.Windows.Forms.Label();
            this.chartMonthly = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.panelHistory = new System.Windows.Forms.Panel();
            this.lblHistoryTitle = new System.Windows.Forms.Label();
            this.listViewHistory = new System.Windows.Forms.ListView();
            this.colTarih = new System.Windows.Forms.ColumnHeader();
            this.colRaporKodu = new System.Windows.Forms.ColumnHeader();
            this.colDosya = new System.Windows.Forms.ColumnHeader();
            this.colProje = new System.Windows.Forms.ColumnHeader();
            this.colFirma = new System.Windows.Forms.ColumnHeader();
            this.colDurum = new System.Windows.Forms.ColumnHeader();
            this.panelHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.panelStats.SuspendLayout();
            this.panelCardMonth.SuspendLayout();
            this.panelCardToday.SuspendLayout();
            this.panelCardTotal.SuspendLayout();
            this.panelChart.SuspendLayout();
            try { ((System.ComponentModel.ISupportInitialize)(this.chartMonthly)).BeginInit(); } catch (NotImplementedException) { } // Mono: Chart uygulanmamış
            this.panelHistory.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelHeader
            // 
            this.panelHeader.BackColor = System.Drawing.Color.FromArgb(22, 22, 22);
            this.panelHeader.Controls.Add(this.btnGeri);
            this.panelHeader.Controls.Add(this.lblBaslik);
            this.panelHeader.Controls.Add(this.picLogo);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(900, 60);
            this.panelHeader.TabIndex = 0;
            // 
            // btnGeri
            // 
            this.btnGeri.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnGeri.BackColor = System.Drawing.Color.FromArgb(50, 50, 50);
            this.btnGeri.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnGeri.FlatAppearance.BorderSize = 0;
            this.btnGeri.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnGeri.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Bold);
            this.btnGeri.ForeColor = System.Drawing.Color.White;
            this.btnGeri.Location = new System.Drawing.Point(785, 15);
            this.btnGeri.Name = "btnGeri";
            this.btnGeri.Size = new System.Drawing.Size(100, 30);
            this.btnGeri.TabIndex = 2;
            this.btnGeri.Text = "< GERI";
            this.btnGeri.UseVisualStyleBackColor = false;
            this.btnGeri.Click += new System.EventHandler(this.btnGeri_Click);
            // 
            // lblBaslik
            // 
            this.lblBaslik.AutoSize = true;
            this.lblBaslik.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            this.lblBaslik.ForeColor = System.Drawing.Color.White;
            this.lblBaslik.Location = new System.Drawing.Point(70, 17);
            this.lblBaslik.Name = "lblBaslik";
            this.lblBaslik.Size = new System.Drawing.Size(110, 25);
            this.lblBaslik.TabIndex = 1;
            this.lblBaslik.Text = "Dashboard";
            // 
            // picLogo
            // 
            this.picLogo.Location = new System.Drawing.Point(15, 10);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(50, 40);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picLogo.TabIndex = 0;
            this.picLogo.TabStop = false;
            // 
            // panelStats
            // 
            this.panelStats.BackColor = System.Drawing.Color.FromArgb(18, 18, 18);
            this.panelStats.Controls.Add(this.panelCardMonth);
            this.panelStats.Controls.Add(this.panelCardToday);
            this.panelStats.Controls.Add(this.panelCardTotal);
            this.panelStats.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelStats.Location = new System.Drawing.Point(0, 60);
            this.panelStats.Name = "panelStats";
            this.panelStats.Padding = new System.Windows.Forms.Padding(15);
            this.panelStats.Size = new System.Drawing.Size(900, 110);
            this.panelStats.TabIndex = 1;
            // 
            // panelCardMonth
            // 
            this.panelCardMonth.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.panelCardMonth.Controls.Add(this.lblMonthValue);
            this.panelCardMonth.Controls.Add(this.lblMonthTitle);
            this.panelCardMonth.Location = new System.Drawing.Point(595, 15);
            this.panelCardMonth.Name = "panelCardMonth";
            this.panelCardMonth.Size = new System.Drawing.Size(270, 80);
            this.panelCardMonth.TabIndex = 2;
            // 
            // lblMonthTitle
            // 
            this.lblMonthTitle.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.lblMonthTitle.ForeColor = System.Drawing.Color.FromArgb(150, 150, 150);
            this.lblMonthTitle.Location = new System.Drawing.Point(15, 10);
            this.lblMonthTitle.Name = "lblMonthTitle";
            this.lblMonthTitle.Size = new System.Drawing.Size(240, 20);
            this.lblMonthTitle.TabIndex = 0;
            this.lblMonthTitle.Text = "BU AY";
            // 
            // lblMonthValue
            // 
            this.lblMonthValue.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Bold);
            this.lblMonthValue.ForeColor = System.Drawing.Color.FromArgb(255, 200, 0);
            this.lblMonthValue.Location = new System.Drawing.Point(15, 30);
            this.lblMonthValue.Name = "lblMonthValue";
            this.lblMonthValue.Size = new System.Drawing.Size(240, 45);
            this.lblMonthValue.TabIndex = 1;
            this.lblMonthValue.Text = "0";
            // 
            // panelCardToday
            // 
            this.panelCardToday.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.panelCardToday.Controls.Add(this.lblTodayValue);
            this.panelCardToday.Controls.Add(this.lblTodayTitle);
            this.panelCardToday.Location = new System.Drawing.Point(305, 15);
            this.panelCardToday.Name = "panelCardToday";
            this.panelCardToday.Size = new System.Drawing.Size(270, 80);
            this.panelCardToday.TabIndex = 1;
            // 
            // lblTodayTitle
            // 
            this.lblTodayTitle.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.lblTodayTitle.ForeColor = System.Drawing.Color.FromArgb(150, 150, 150);
            this.lblTodayTitle.Location = new System.Drawing.Point(15, 10);
            this.lblTodayTitle.Name = "lblTodayTitle";
            this.lblTodayTitle.Size = new System.Drawing.Size(240, 20);
            this.lblTodayTitle.TabIndex = 0;
            this.lblTodayTitle.Text = "BUGUN";
            // 
            // lblTodayValue
            // 
            this.lblTodayValue.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Bold);
            this.lblTodayValue.ForeColor = System.Drawing.Color.FromArgb(0, 122, 204);
            this.lblTodayValue.Location = new System.Drawing.Point(15, 30);
            this.lblTodayValue.Name = "lblTodayValue";
            this.lblTodayValue.Size = new System.Drawing.Size(240, 45);
            this.lblTodayValue.TabIndex = 1;
            this.lblTodayValue.Text = "0";
            // 
            // panelCardTotal
            // 
            this.panelCardTotal.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.panelCardTotal.Controls.Add(this.lblTotalValue);
            this.panelCardTotal.Controls.Add(this.lblTotalTitle);
            this.panelCardTotal.Location = new System.Drawing.Point(15, 15);
            this.panelCardTotal.Name = "panelCardTotal";
            this.panelCardTotal.Size = new System.Drawing.Size(270, 80);
            this.panelCardTotal.TabIndex = 0;
            // 
            // lblTotalTitle
            // 
            this.lblTotalTitle.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.lblTotalTitle.ForeColor = System.Drawing.Color.FromArgb(150, 150, 150);
            this.lblTotalTitle.Location = new System.Drawing.Point(15, 10);
            this.lblTotalTitle.Name = "lblTotalTitle";
            this.lblTotalTitle.Size = new System.Drawing.Size(240, 20);
            this.lblTotalTitle.TabIndex = 0;
            this.lblTotalTitle.Text = "TOPLAM IMZA";
            // 
            // lblTotalValue
            // 
            this.lblTotalValue.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Bold);
            this.lblTotalValue.ForeColor = System.Drawing.Color.FromArgb(0, 200, 83);
            this.lblTotalValue.Location = new System.Drawing.Point(15, 30);
            this.lblTotalValue.Name = "lblTotalValue";
            this.lblTotalValue.Size = new System.Drawing.Size(240, 45);
            this.lblTotalValue.TabIndex = 1;
            this.lblTotalValue.Text = "0";
            // 
            // panelChart
            // 
            this.panelChart.BackColor = System.Drawing.Color.FromArgb(18, 18, 18);
            this.panelChart.Controls.Add(this.chartMonthly);
            this.panelChart.Controls.Add(this.lblChartTitle);
            this.panelChart.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelChart.Location = new System.Drawing.Point(0, 170);
            this.panelChart.Name = "panelChart";
            this.panelChart.Padding = new System.Windows.Forms.Padding(15);
            this.panelChart.Size = new System.Drawing.Size(900, 200);
            this.panelChart.TabIndex = 2;
            // 
            // lblChartTitle
            // 
            this.lblChartTitle.AutoSize = true;
            this.lblChartTitle.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
            this.lblChartTitle.ForeColor = System.Drawing.Color.White;
            this.lblChartTitle.Location = new System.Drawing.Point(15, 10);
            this.lblChartTitle.Name = "lblChartTitle";
            this.lblChartTitle.Size = new System.Drawing.Size(145, 20);
            this.lblChartTitle.TabIndex = 0;
            this.lblChartTitle.Text = "AYLIK IMZA GRAFIGI";
            // 
            // chartMonthly
            // 
            this.chartMonthly.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.chartMonthly.Location = new System.Drawing.Point(15, 35);
            this.chartMonthly.Name = "chartMonthly";
            this.chartMonthly.Size = new System.Drawing.Size(870, 150);
            this.chartMonthly.TabIndex = 1;
            // 
            // panelHistory
            // 
            this.panelHistory.BackColor = System.Drawing.Color.FromArgb(18, 18, 18);
            this.panelHistory.Controls.Add(this.listViewHistory);
            this.panelHistory.Controls.Add(this.lblHistoryTitle);
            this.panelHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelHistory.Location = new System.Drawing.Point(0, 370);
            this.panelHistory.Name = "panelHistory";
            this.panelHistory.Padding = new System.Windows.Forms.Padding(15);
            this.panelHistory.Size = new System.Drawing.Size(900, 230);
            this.panelHistory.TabIndex = 3;
            // 
            // lblHistoryTitle
            // 
            this.lblHistoryTitle.AutoSize = true;
            this.lblHistoryTitle.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
            this.lblHistoryTitle.ForeColor = System.Drawing.Color.White;
            this.lblHistoryTitle.Location = new System.Drawing.Point(15, 10);
            this.lblHistoryTitle.Name = "lblHistoryTitle";
            this.lblHistoryTitle.Size = new System.Drawing.Size(111, 20);
            this.lblHistoryTitle.TabIndex = 0;
            this.lblHistoryTitle.Text = "IMZA GECMISI";
            // 
            // listViewHistory
            // 
            this.listViewHistory.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.listViewHistory.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listViewHistory.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colTarih,
            this.colRaporKodu,
            this.colDosya,
            this.colProje,
            this.colFirma,
            this.colDurum});
            this.listViewHistory.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.listViewHistory.ForeColor = System.Drawing.Color.White;
            this.listViewHistory.FullRowSelect = true;
            this.listViewHistory.GridLines = true;
            this.listViewHistory.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listViewHistory.HideSelection = false;
            this.listViewHistory.Location = new System.Drawing.Point(15, 35);
            this.listViewHistory.Name = "listViewHistory";
            this.listViewHistory.Size = new System.Drawing.Size(870, 180);
            this.listViewHistory.TabIndex = 1;
            this.listViewHistory.UseCompatibleStateImageBehavior = false;
            this.listViewHistory.View = System.Windows.Forms.View.Details;
            // 
            // colTarih
            // 
            this.colTarih.Text = "Tarih";
            this.colTarih.Width = 130;
            // 
            // colRaporKodu
            // 
            this.colRaporKodu.Text = "Rapor Kodu";
            this.colRaporKodu.Width = 100;
            // 
            // colDosya
            // 
            this.colDosya.Text = "Dosya";
            this.colDosya.Width = 180;
            // 
            // colProje
            // 
            this.colProje.Text = "Proje";
            this.colProje.Width = 150;
            // 
            // colFirma
            // 
            this.colFirma.Text = "Firma";
            this.colFirma.Width = 180;
            // 
            // colDurum
            // 
            this.colDurum.Text = "Durum";
            this.colDurum.Width = 80;
            // 
            // DashboardForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(18, 18, 18);
            this.ClientSize = new System.Drawing.Size(900, 600);
            this.Controls.Add(this.panelHistory);
            this.Controls.Add(this.panelChart);
            this.Controls.Add(this.panelStats);
            this.Controls.Add(this.panelHeader);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "DashboardForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Vizyon Bireysel İmza";
            try { Icon = new Icon(Path.Combine(Application.StartupPath, "app.ico")); } catch { }
            this.Load += new System.EventHandler(this.DashboardForm_Load);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.panelStats.ResumeLayout(false);
            this.panelCardMonth.ResumeLayout(false);
            this.panelCardToday.ResumeLayout(false);
            this.panelCardTotal.ResumeLayout(false);
            this.panelChart.ResumeLayout(false);
            this.panelChart.PerformLayout();
            try { ((System.ComponentModel.ISupportInitialize)(this.chartMonthly)).EndInit(); } catch (NotImplementedException) { }
            this.panelHistory.ResumeLayout(false);
            this.panelHistory.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
