/*
 * Provides the main window of a fiscal document collector, with tabs for downloaded documents,
 * registered companies and their certificates, collection status per service, and the
 * subscription. The form reads data from the shared Storage (State, Query, Gate) and asks
 * LicenseClient for the current lease and for which CNPJs are allowed. It starts collections
 * through Engine and redraws itself when Engine raises Changed. RefreshViews rebuilds the company,
 * activity and license views and then calls RefreshDocuments, which queries the document grid
 * again. Closing the window by the user only hides it to the tray; the tray's exit item stops
 * Engine, waits for it to go idle and then really closes the form.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CaldaTor {
public sealed class MainForm:Form{
readonly Storage store;readonly LicenseClient license;readonly Engine engine;
readonly DataGridView docs=Grid(),companies=Grid(),activity=Grid();
readonly ComboBox companyFilter=Combo(),typeFilter=Combo();
readonly TextBox search=new TextBox(),activation=new TextBox();
readonly DateTimePicker from=new DateTimePicker(),to=new DateTimePicker();
readonly CheckBox useDates=new CheckBox(),automatic=new CheckBox(),startup=new CheckBox();
readonly Label status=new Label(),licenseText=new Label(),counter=new Label();
readonly Button sync=Button("Buscar agora"),add=Button("Cadastrar CNPJ"),edit=Button("Editar empresa");
readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer();readonly NotifyIcon tray;
/// <summary>
/// While initializing is true, the event handlers do nothing, so setting the initial values in the
/// constructor does not save state, change startup or run queries. exitRequested lets HandleClosing
/// tell a real exit apart from the user closing the window. shown holds the full result of the last
/// document query.
/// </summary>
bool initializing=true,exitRequested;List<Document> shown=new List<Document>();
public MainForm(Storage data,LicenseClient licensing,Engine worker){
 store=data;license=licensing;engine=worker;
 Text="DRAREVIO · Coletor Fiscal";Size=new Size(1180,780);MinimumSize=new Size(960,650);StartPosition=FormStartPosition.CenterScreen;
 Font=new Font("Segoe UI",10F);BackColor=Color.FromArgb(244,247,250);Icon=SystemIcons.Application;
 var header=new Panel{Dock=DockStyle.Top,Height=104,BackColor=Color.FromArgb(16,44,65),Padding=new Padding(24)};
 header.Controls.Add(new Label{Text="DRAREVIO  /  COLETOR FISCAL",ForeColor=Color.White,Font=new Font("Segoe UI Semibold",20F),AutoSize=true,Location=new Point(24,17)});
 header.Controls.Add(new Label{Text="Documentos recebidos, organizados por empresa.  •  Versão 2.0 para validação",ForeColor=Color.FromArgb(185,212,221),AutoSize=true,Location=new Point(27,63)});
 var tabs=new TabControl{Dock=DockStyle.Fill,Padding=new Point(20,10)};
 TabPage docsPage=Page("Documentos"),companiesPage=Page("Empresas e certificados"),activityPage=Page("Situação da coleta"),licensePage=Page("Assinatura");
 tabs.TabPages.AddRange(new[]{docsPage,companiesPage,activityPage,licensePage});
 var footer=new Panel{Dock=DockStyle.Bottom,Height=42,Padding=new Padding(18,8,18,8),BackColor=Color.White};
 status.Dock=DockStyle.Fill;status.AutoEllipsis=true;footer.Controls.Add(status);
 Controls.Add(tabs);Controls.Add(footer);Controls.Add(header);
 var filters=new FlowLayoutPanel{Dock=DockStyle.Top,Height=126,Padding=new Padding(0,8,0,0),WrapContents=true};
 companyFilter.Width=275;typeFilter.Width=120;search.Width=225;search.Height=30;
 filters.Controls.Add(Field("Empresa",companyFilter,280));filters.Controls.Add(Field("Documento",typeFilter,125));filters.Controls.Add(Field("Emitente, número ou chave",search,230));filters.Controls.Add(sync);
 var dates=new FlowLayoutPanel{Width=1020,Height=38};useDates.Text="Filtrar por emissão";useDates.Width=170;
 from.Format=DateTimePickerFormat.Short;to.Format=DateTimePickerFormat.Short;from.Width=to.Width=120;from.Value=DateTime.Today.AddDays(-30);from.Enabled=to.Enabled=false;
 dates.Controls.AddRange(new Control[]{useDates,from,new Label{Text="até",Width=32,Padding=new Padding(2,6,0,0)},to});
 filters.Controls.Add(dates);
 var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=60,Padding=new Padding(0,8,0,0)};
 Button export=Button("Exportar XML e PDF"),folder=Button("Abrir pasta dos arquivos");
 counter.AutoSize=true;counter.Padding=new Padding(16,9,0,0);
 bottom.Controls.AddRange(new Control[]{export,folder,counter});
 Columns(docs,new[]{"Empresa","Tipo","Emissão","Emitente","Número","Valor","Situação"},new[]{170,65,95,220,85,110,245});
 docsPage.Controls.Add(docs);docsPage.Controls.Add(filters);docsPage.Controls.Add(bottom);
 docs.SelectionMode=DataGridViewSelectionMode.FullRowSelect;docs.MultiSelect=true;
 var companyButtons=new FlowLayoutPanel{Dock=DockStyle.Top,Height=64};companyButtons.Controls.AddRange(new Control[]{add,edit});
 Columns(companies,new[]{"Empresa","CNPJ","UF","Certificado","Coleta"},new[]{260,160,60,380,90});
 companies.MultiSelect=false;
 var help=new Label{Dock=DockStyle.Bottom,Height=78,Text="A1: importe o arquivo com sua senha; ela não é salva pelo aplicativo. A3: conecte o token/cartão e instale o driver do fabricante. O PIN pode ser solicitado pelo Windows.\r\nOs certificados ficam neste computador; a DRAREVIO recebe somente os dados necessários à licença.",ForeColor=Color.FromArgb(70,90,108),Padding=new Padding(0,10,0,0)};
 companiesPage.Controls.AddRange(new Control[]{companies,companyButtons,help});
 var controls=new FlowLayoutPanel{Dock=DockStyle.Top,Height=65};
 automatic.Text="Coleta automática enquanto o usuário estiver conectado";automatic.Width=445;automatic.Height=40;automatic.Checked=store.State.Automatic;
 startup.Text="Iniciar com o Windows";startup.Width=220;startup.Height=40;startup.Checked=Startup.Enabled;
 var pause=Button("Pausar consulta atual");controls.Controls.AddRange(new Control[]{automatic,startup,pause});
 Columns(activity,new[]{"Empresa","Serviço","Última consulta","Próxima tentativa","Situação"},new[]{190,70,145,145,470});
 var note=new Label{Dock=DockStyle.Bottom,Height=90,Text="A busca acompanha os novos registros disponibilizados, inclusive notas de dias anteriores. Os filtros de data consultam o acervo já baixado.\r\nO histórico depende da disponibilidade fiscal. Resumos de NF-e podem exigir manifestação para liberar o XML completo; este aplicativo não envia manifestações. NFS-e depende da cobertura do ambiente nacional.",ForeColor=Color.FromArgb(70,90,108),Padding=new Padding(0,10,0,0)};
 activityPage.Controls.Add(activity);activityPage.Controls.Add(controls);activityPage.Controls.Add(note);
 var licensePanel=new TableLayoutPanel{Dock=DockStyle.Top,Height=390,ColumnCount=1,Padding=new Padding(20)};
 licenseText.Height=105;licenseText.Dock=DockStyle.Fill;licenseText.Font=new Font("Segoe UI",12F);
 activation.MaxLength=100;activation.Width=560;activation.UseSystemPasswordChar=true;
 Button activate=Button("Ativar neste computador"),refresh=Button("Atualizar assinatura");
 licensePanel.Controls.Add(licenseText);licensePanel.Controls.Add(new Label{Text="Código de ativação fornecido pela DRAREVIO",AutoSize=true});licensePanel.Controls.Add(activation);
 var licenseButtons=new FlowLayoutPanel{Height=50,Dock=DockStyle.Fill};licenseButtons.Controls.AddRange(new Control[]{activate,refresh});licensePanel.Controls.Add(licenseButtons);
 licensePanel.Controls.Add(new Label{Text="Uma instalação por licença, com os CNPJs autorizados pela DRAREVIO.\r\nA renovação pode acompanhar sua assinatura do Gestor. Se ela vencer, seus arquivos e a exportação continuam disponíveis.\r\nEm falhas temporárias de conexão, vale a autorização assinada já recebida, limitada a 24 horas e ao vencimento.",AutoSize=true,MaximumSize=new Size(870,0)});
 licensePage.Controls.Add(licensePanel);
 tray=new NotifyIcon{Icon=SystemIcons.Application,Text="DRAREVIO Coletor Fiscal",Visible=true};
 // The tray's search item passes null, meaning all companies, and does not redraw anything itself;
 // the views update through the Changed handler below.
 var trayMenu=new ContextMenuStrip();trayMenu.Items.Add("Abrir",null,(s,e)=>ShowWindow());trayMenu.Items.Add("Buscar agora",null,async(s,e)=>await engine.Run(null));trayMenu.Items.Add("Sair",null,(s,e)=>Exit());tray.ContextMenuStrip=trayMenu;tray.DoubleClick+=(s,e)=>ShowWindow();
 // Changed can fire on a worker thread, so the redraw is posted to the UI thread. The guard skips
 // it when there is no window handle to post to, since BeginInvoke would fail then.
 FormClosing+=HandleClosing;engine.Changed+=()=>{if(!IsDisposed&&IsHandleCreated)BeginInvoke((Action)RefreshViews);};
 // Fires once a minute (60000 ms). The Busy check skips a tick while a run is still going, and
 // turning automatic collection off makes every tick do nothing.
 timer.Interval=60000;timer.Tick+=async(s,e)=>{if(store.State.Automatic&&!engine.Busy)await engine.Run(null);};timer.Start();
 // Selected returns null when "all companies" is chosen, so the manual search covers either one
 // CNPJ or every company.
 sync.Click+=async(s,e)=>{await engine.Run(Selected(companyFilter));RefreshViews();};pause.Click+=(s,e)=>engine.Stop();
 // The Tag holding the Company is set on each row by RefreshViews.
 add.Click+=(s,e)=>EditCompany(null);edit.Click+=(s,e)=>{if(companies.SelectedRows.Count>0)EditCompany(companies.SelectedRows[0].Tag as Company);};
 // Confirmation is asked only when the box is being turned on. If the user declines, setting
 // Checked back to false fires this handler again, which then saves Automatic as false and calls
 // engine.Stop.
 automatic.CheckedChanged+=(s,e)=>{if(initializing)return;if(automatic.Checked&&MessageBox.Show(this,"A coleta consultará os serviços fiscais para os CNPJs cadastrados. Use apenas um coletor por CNPJ para evitar conflitos de sequência. Deseja ativar a rotina automática?","Coleta automática",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes){automatic.Checked=false;return;}store.State.Automatic=automatic.Checked;store.Save();if(!automatic.Checked)engine.Stop();};
 // Startup.Set errors are shown as a message box.
 startup.CheckedChanged+=(s,e)=>{if(!initializing)try{Startup.Set(startup.Checked);}catch(Exception ex){MessageBox.Show(this,ex.Message);}};
 // The code is read into a local while still on the UI thread, and the activation runs on the
 // thread pool. The field is cleared only on success, and the button is re-enabled in every case.
 activate.Click+=async(s,e)=>{activate.Enabled=false;try{string code=activation.Text;await Task.Run(delegate{license.Activate(code);});activation.Clear();RefreshViews();MessageBox.Show(this,"Ativação concluída. Cadastre os CNPJs e escolha seus certificados.","DRAREVIO");}catch(Exception ex){MessageBox.Show(this,ex.Message,"Ativação");}finally{activate.Enabled=true;}};
 refresh.Click+=async(s,e)=>{refresh.Enabled=false;try{await Task.Run(delegate{return license.Refresh(true);});RefreshViews();}finally{refresh.Enabled=true;}};
 // The folder is created first so the explorer has a path to open. The quotes keep paths that
 // contain spaces as one argument.
 export.Click+=(s,e)=>Export();folder.Click+=(s,e)=>{try{Directory.CreateDirectory(store.State.DownloadRoot);Process.Start("explorer.exe","\""+store.State.DownloadRoot+"\"");}catch(Exception ex){MessageBox.Show(this,ex.Message);}};
 // Any change to a filter queries the documents again. The date pickers are enabled only while the
 // date filter is checked.
 companyFilter.SelectedIndexChanged+=(s,e)=>RefreshDocuments();typeFilter.SelectedIndexChanged+=(s,e)=>RefreshDocuments();search.TextChanged+=(s,e)=>RefreshDocuments();from.ValueChanged+=(s,e)=>RefreshDocuments();to.ValueChanged+=(s,e)=>RefreshDocuments();useDates.CheckedChanged+=(s,e)=>{from.Enabled=to.Enabled=useDates.Checked;RefreshDocuments();};
 // A Choice with an empty Id stands for "no filter", and Selected turns it into null.
 companyFilter.Items.Add(new Choice{Id="", Text="Todas as empresas"});companyFilter.SelectedIndex=0;
 foreach(string kind in new[]{"","NFe","NFSe","CTe"})typeFilter.Items.Add(new Choice{Id=kind,Text=kind==""?"Todos":kind});
 // initializing is cleared before the first RefreshViews so that its RefreshDocuments call is not
 // skipped.
 typeFilter.SelectedIndex=0;initializing=false;RefreshViews();
}
static TabPage Page(string text){return new TabPage(text){Padding=new Padding(20),BackColor=Color.FromArgb(244,247,250)};}
public static Button Button(string text){return new Button{Text=text,AutoSize=true,Height=38,MinimumSize=new Size(125,38),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(22,112,92),ForeColor=Color.White,Padding=new Padding(10,3,10,3),Cursor=Cursors.Hand};}
public static ComboBox Combo(){return new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};}
static DataGridView Grid(){return new DataGridView{Dock=DockStyle.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells,SelectionMode=DataGridViewSelectionMode.FullRowSelect,ColumnHeadersHeight=38,EnableHeadersVisualStyles=false,ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{Font=new Font("Segoe UI",10F),BackColor=Color.FromArgb(224,233,239),ForeColor=Color.FromArgb(25,50,70)},DefaultCellStyle=new DataGridViewCellStyle{Font=new Font("Segoe UI",10F),ForeColor=SystemColors.ControlText,WrapMode=DataGridViewTriState.True,SelectionBackColor=Color.FromArgb(214,239,232),SelectionForeColor=Color.FromArgb(20,50,65)}};}
/// <summary>
/// widths must have at least as many entries as names. The last column fills the width that is
/// left.
/// </summary>
static void Columns(DataGridView grid,string[] names,int[] widths){for(int i=0;i<names.Length;i++)grid.Columns.Add(new DataGridViewTextBoxColumn{Name=names[i],HeaderText=names[i],Width=widths[i],SortMode=DataGridViewColumnSortMode.NotSortable});grid.Columns[grid.Columns.Count-1].AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;}
public static Panel Field(string title,Control input,int width){Panel p=new Panel{Width=width,Height=62};p.Controls.Add(new Label{Text=title,AutoSize=true,Location=new Point(0,0)});input.Location=new Point(0,24);p.Controls.Add(input);return p;}
/// <summary>
/// Returns null both when nothing is selected and when the "all" entry with an empty Id is chosen.
/// </summary>
static string Selected(ComboBox box){Choice c=box.SelectedItem as Choice;return c==null||c.Id=="" ?null:c.Id;}
public void RefreshViews(){
 // Actions that start a run or change companies stay disabled while Engine is busy.
 status.Text=engine.Status;sync.Enabled=add.Enabled=edit.Enabled=!engine.Busy;companies.Rows.Clear();activity.Rows.Clear();
 // The company filter is rebuilt only when its item count no longer equals the company count plus
 // one for the "all" entry. For example, 3 companies need 4 items.
 string selected=Selected(companyFilter);bool rebuild=companyFilter.Items.Count!=store.State.Companies.Count+1;
 // Setting SelectedIndex fires SelectedIndexChanged, which already runs RefreshDocuments during
 // the rebuild.
 if(rebuild){companyFilter.Items.Clear();companyFilter.Items.Add(new Choice{Id="", Text="Todas as empresas"});foreach(Company c in store.State.Companies)companyFilter.Items.Add(new Choice{Id=c.Cnpj,Text=c.Name});companyFilter.SelectedIndex=0;
  // Restores the previous choice by CNPJ. If that company is gone, the selection stays on "all".
  for(int i=0;i<companyFilter.Items.Count;i++)if(((Choice)companyFilter.Items[i]).Id==selected)companyFilter.SelectedIndex=i;}
 // The lock keeps Engine from changing the company list or sources while the rows are read. A
 // LastSuccessUtc in year 100 or earlier, such as the default year 1, is shown as never queried. A
 // NextAllowedUtc that is not in the future is shown as available.
 lock(store.Gate){foreach(Company c in store.State.Companies){int i=companies.Rows.Add(c.Name,c.Cnpj,c.Uf,c.CertificateKind+" · "+(string.IsNullOrEmpty(c.Thumbprint)?"Não selecionado":c.Thumbprint),c.Enabled?"Ativa":"Pausada");companies.Rows[i].Tag=c;foreach(SourceState source in c.Sources)activity.Rows.Add(c.Name,source.Kind,source.LastSuccessUtc.Year<=100?"Ainda não consultado":source.LastSuccessUtc.ToLocalTime().ToString("dd/MM HH:mm"),source.NextAllowedUtc<=DateTime.UtcNow?"Disponível":source.NextAllowedUtc.ToLocalTime().ToString("dd/MM HH:mm"),source.Message);}}
 // subscriptionUntil is read as Unix seconds; for example, 86400 becomes 2 January 1970 UTC before
 // conversion to local time. If Current throws, the stored license message is shown when no lease
 // is saved; otherwise the exception text is shown with a note that downloads stay available.
 try{Lease lease=license.Current();licenseText.Text=lease.label+"\r\nAssinatura até "+new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(lease.subscriptionUntil).ToLocalTime().ToString("dd/MM/yyyy")+" · "+lease.cnpjs.Length+" CNPJ(s) autorizado(s)\r\n"+store.State.LicenseMessage;}catch(Exception ex){licenseText.Text=store.State.Lease==null?store.State.LicenseMessage:ex.Message+"\r\nOs documentos já baixados continuam disponíveis.";}
 RefreshDocuments();
}
void RefreshDocuments(){
 if(initializing)return;docs.Rows.Clear();
 // A start date after the end date leaves the grid empty and puts the warning in the counter
 // instead.
 if(useDates.Checked&&from.Value.Date>to.Value.Date){counter.Text="Corrija o intervalo de datas.";return;}
 // When the date filter is off, both bounds are null. When it is on, .Date drops the time part of
 // each picker value.
 shown=store.Query(Selected(companyFilter),Selected(typeFilter),useDates.Checked?(DateTime?)from.Value.Date:null,useDates.Checked?(DateTime?)to.Value.Date:null,search.Text);
 // At most 3000 rows are drawn. The company column falls back to the raw CNPJ when no registered
 // company matches. Event documents show a dash instead of a value, and other values are formatted
 // as currency in the current culture.
 foreach(Document d in shown.Take(3000)){Company company=store.State.Companies.FirstOrDefault(x=>x.Cnpj==d.CompanyCnpj);int i=docs.Rows.Add(company==null?d.CompanyCnpj:company.Name,d.Kind,d.Date,d.Emitter,d.Number,d.Nature=="Evento"?"—":d.Value.ToString("C2"),d.Status);docs.Rows[i].Tag=d;}
 // The count covers the whole query result, so it can be higher than the number of rows drawn.
 counter.Text=shown.Count+" arquivo(s)"+(shown.Count>3000?" · refine o filtro para ver além de 3.000":"");
}
void EditCompany(Company current){
 // Company edits are refused while a run is in progress, and cancelling the dialog changes
 // nothing.
 if(engine.Busy)return;using(CompanyForm form=new CompanyForm(current)){if(form.ShowDialog(this)!=DialogResult.OK)return;Company edited=form.Value;
 // Duplicates are checked only when adding. Edits copy fields onto the existing object without
 // touching Cnpj.
 if(current==null&&store.State.Companies.Any(x=>x.Cnpj==edited.Cnpj)){MessageBox.Show(this,"Este CNPJ já está cadastrado.");return;}
 if(!license.Allows(edited.Cnpj)){MessageBox.Show(this,"Este CNPJ não está autorizado pela assinatura ativa. Solicite a liberação à DRAREVIO.");return;}
 // An existing company is updated in place, so the same object in State.Companies keeps its Cnpj
 // and Sources. The change is saved under the same lock Engine uses.
 lock(store.Gate){if(current==null)store.State.Companies.Add(edited);else{current.Name=edited.Name;current.Uf=edited.Uf;current.Thumbprint=edited.Thumbprint;current.CertificateKind=edited.CertificateKind;current.Enabled=edited.Enabled;}store.Save();}RefreshViews();}
}
async void Export(){
 // Rows whose Tag is not a Document are skipped.
 Document[] selected=docs.SelectedRows.Cast<DataGridViewRow>().Select(r=>r.Tag as Document).Where(d=>d!=null).ToArray();
 if(selected.Length==0){MessageBox.Show(this,"Selecione os documentos que deseja exportar.");return;}
 string folder;
 using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="Escolha a pasta de destino dos XMLs e PDFs"}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;folder=dialog.SelectedPath;}
 // XML copies and PDFs are produced on the thread pool, and the batch is disposed when the loop
 // ends. Failures do not stop the loop; they are counted and reported with the last error.
 // IsDisposed is checked because the form can be closed during the await.
 try{string message=await Task.Run(delegate{using(PdfBatch batch=new PdfBatch(store,selected)){foreach(Document d in selected)batch.ProcessDocument(d,folder);return batch.XmlCount+" XML(s) e "+batch.PdfCount+" PDF(s) exportado(s)."+(batch.Failures==0?"":" Pendências: "+batch.Failures+". "+batch.LastError);}});if(!IsDisposed)MessageBox.Show(this,message,"Exportação");}catch(Exception ex){if(!IsDisposed)MessageBox.Show(this,ex.Message,"Exportação");}
}
/// <summary>
/// Only a user close without exitRequested is cancelled and turned into hiding to the tray with a
/// 3.5-second balloon. Other close reasons, such as Windows shutting down, go through.
/// </summary>
void HandleClosing(object sender,FormClosingEventArgs e){if(!exitRequested&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();tray.ShowBalloonTip(3500,"DRAREVIO Coletor Fiscal",store.State.Automatic?"O aplicativo continua consultando em segundo plano.":"O aplicativo está na bandeja. A coleta automática está desligada.",ToolTipIcon.Info);}}
public void ShowWindow(){Show();WindowState=FormWindowState.Normal;Activate();}
/// <summary>
/// Setting exitRequested first lets the final Close pass HandleClosing. The timer is stopped so no
/// new run starts, and Busy is polled every 250 ms until the current run ends. Only then is the
/// tray icon removed.
/// </summary>
async void Exit(){exitRequested=true;timer.Stop();engine.Stop();if(engine.Busy){status.Text="Encerrando após concluir a consulta atual…";while(engine.Busy)await Task.Delay(250);}tray.Visible=false;tray.Dispose();Close();}
/// <summary>
/// Releases the timer and the tray icon together with the form.
/// </summary>
protected override void Dispose(bool disposing){if(disposing){timer.Dispose();tray.Dispose();}base.Dispose(disposing);}
}
}
