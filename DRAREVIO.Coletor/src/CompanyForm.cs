/*
 * Dialog that creates or edits a company. The constructor fills the controls from the given
 * company, or from a new one. LoadCertificates lists the user's personal certificates, and Import
 * adds a PFX file to that store and reselects it. Save validates the input and builds a fresh
 * Company in Value before closing with OK. Value stays null until Save succeeds, and the company
 * passed in is never changed.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CaldaTor {
public sealed class CompanyForm:Form{
readonly TextBox name=new TextBox{Width=440},cnpj=new TextBox{Width=210},password=new TextBox{Width=210,UseSystemPasswordChar=true};
readonly ComboBox uf=MainForm.Combo(),kind=MainForm.Combo(),certificate=MainForm.Combo();
readonly CheckBox enabled=new CheckBox{Text="Coleta habilitada para esta empresa",Width=440,Height=34};
public Company Value;
public CompanyForm(Company current){
 Company c=current??new Company();
 Text=current==null?"Cadastrar CNPJ":"Editar empresa";ClientSize=new Size(500,470);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;ShowInTaskbar=false;StartPosition=FormStartPosition.CenterParent;
 Font=new Font("Segoe UI",10F);BackColor=Color.FromArgb(244,247,250);
 // Each entry is a two-digit code, a space and an abbreviation: "35 SP" becomes Id "35" shown as
 // "SP · 35". The entry whose text starts with the company's Uf plus a space is selected.
 foreach(string s in "11 RO,12 AC,13 AM,14 RR,15 PA,16 AP,17 TO,21 MA,22 PI,23 CE,24 RN,25 PB,26 PE,27 AL,28 SE,29 BA,31 MG,32 ES,33 RJ,35 SP,41 PR,42 SC,43 RS,50 MS,51 MT,52 GO,53 DF".Split(',')){int i=uf.Items.Add(new Choice{Id=s.Substring(0,2),Text=s.Substring(3)+" · "+s.Substring(0,2)});if(s.StartsWith(c.Uf+" "))uf.SelectedIndex=i;}
 kind.Items.AddRange(new object[]{"A1","A3"});kind.SelectedItem=c.CertificateKind=="A3"?"A3":"A1";uf.Width=kind.Width=210;certificate.Width=440;
 // The CNPJ box is read-only when editing, so Save keeps the stored CNPJ.
 name.Text=c.Name;cnpj.Text=c.Cnpj;cnpj.ReadOnly=current!=null;enabled.Checked=c.Enabled;LoadCertificates(c.Thumbprint);
 Button import=MainForm.Button("Importar arquivo A1"),ok=MainForm.Button("Salvar"),cancel=MainForm.Button("Cancelar");
 var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20,14,20,0)};var buttons=new FlowLayoutPanel{Width=460,Height=50};buttons.Controls.AddRange(new Control[]{ok,cancel});
 panel.Controls.AddRange(new Control[]{MainForm.Field("Nome da empresa",name,460),MainForm.Field("CNPJ",cnpj,220),MainForm.Field("UF do autor (código)",uf,220),MainForm.Field("Tipo de certificado",kind,220),MainForm.Field("Senha do arquivo A1",password,220),MainForm.Field("Certificado instalado neste computador",certificate,460),import,enabled,buttons});
 Controls.Add(panel);cancel.DialogResult=DialogResult.Cancel;CancelButton=cancel;AcceptButton=ok;
 import.Click+=(s,e)=>Import();ok.Click+=(s,e)=>Save();
}
void LoadCertificates(string selected){
 // The placeholder's empty Id becomes a null Thumbprint in Save. It stays selected unless a store
 // certificate's thumbprint matches selected, compared ignoring case.
 certificate.Items.Clear();certificate.Items.Add(new Choice{Id="",Text="Não selecionado"});certificate.SelectedIndex=0;
 using(X509Store store=new X509Store(StoreName.My,StoreLocation.CurrentUser)){store.Open(OpenFlags.ReadOnly);foreach(X509Certificate2 x in store.Certificates){int i=certificate.Items.Add(new Choice{Id=x.Thumbprint,Text=x.GetNameInfo(X509NameType.SimpleName,false)+" · válido até "+x.NotAfter.ToString("dd/MM/yyyy")});if(string.Equals(x.Thumbprint,selected,StringComparison.OrdinalIgnoreCase))certificate.SelectedIndex=i;}}
}
void Import(){
 using(OpenFileDialog dialog=new OpenFileDialog{Filter="Certificado A1 (*.pfx;*.p12)|*.pfx;*.p12",Title="Escolha o arquivo do certificado A1"}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;
 // UserKeySet with PersistKeySet keeps the private key in the user's key store after the process
 // ends. On success the password box is cleared, kind becomes A1 and the list reloads with the new
 // certificate selected. Any failure, including a wrong password, only shows a message.
 try{X509Certificate2 x=new X509Certificate2(dialog.FileName,password.Text,X509KeyStorageFlags.UserKeySet|X509KeyStorageFlags.PersistKeySet);using(X509Store store=new X509Store(StoreName.My,StoreLocation.CurrentUser)){store.Open(OpenFlags.ReadWrite);store.Add(x);}password.Clear();kind.SelectedItem="A1";LoadCertificates(x.Thumbprint);}
 catch(Exception ex){MessageBox.Show(this,"Não foi possível importar o certificado. Confira o arquivo e a senha.\r\n"+ex.Message,"Certificado");}}
}
void Save(){
 // Both the check and the stored value use the normalized CNPJ, not the typed text.
 string id=Values.NormalizeCnpj(cnpj.Text);
 if(name.Text.Trim().Length==0||!Values.Cnpj(id)){MessageBox.Show(this,"Informe o nome da empresa e um CNPJ válido.","Empresa");return;}
 string thumbprint=((Choice)certificate.SelectedItem).Id;
 Value=new Company{Name=name.Text.Trim(),Cnpj=id,Uf=((Choice)uf.SelectedItem).Id,CertificateKind=(string)kind.SelectedItem,Thumbprint=thumbprint==""?null:thumbprint,Enabled=enabled.Checked};DialogResult=DialogResult.OK;
}
}
}
