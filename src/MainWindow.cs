/*
 * Builds the main chat window in code: a model picker with install and refresh buttons, a
 * read-only transcript, an input box, control buttons and a status line that Report fills. Sending
 * a question appends it to the shared history list and passes that list to Engine.Chat, while
 * DownloadSelected and Check install weights through the same engine. The checking and chatBusy
 * flags keep chat, installs and catalog checks from running at the same time. Each long operation
 * gets a token source linked to lifetime, so closing the window cancels it, and the Interrompre
 * button cancels whichever one is current. Check can also download a newer installer, start it and
 * close the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
namespace Metis;
public sealed class MainWindow:Window{
 /// <summary>
 /// settings is loaded once and shared with Engine, LocalApi and every Store.Save call; lifetime is
 /// cancelled on Closed and is the parent of every per-operation token.
 /// </summary>
 readonly Settings settings=Store.Load();readonly Engine engine;readonly CancellationTokenSource lifetime=new();
 /// <summary>
 /// operation holds the token source of the running install or chat and is null when idle, so
 /// Interrompre does nothing then.
 /// </summary>
 CancellationTokenSource? operation;LocalApi? api;
 readonly ComboBox models=new(){MinWidth=330,Margin=new System.Windows.Thickness(0,0,12,0)};
 readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new System.Windows.Thickness(0,12,0,0),Foreground=Brushes.DimGray};
 readonly TextBox conversation=new(){IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=16,Padding=new System.Windows.Thickness(16),Background=Brushes.White,BorderThickness=new System.Windows.Thickness(0)};
 readonly TextBox input=new(){AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,Height=74,FontSize=16,Padding=new System.Windows.Thickness(10),VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
 readonly List<Message> history=new();readonly Button send=new(){Content="Envoyer",Padding=new System.Windows.Thickness(18,10,18,10),Margin=new System.Windows.Thickness(10,0,0,0)};
 /// <summary>
 /// checking is set during a catalog check or manual install, chatBusy while a reply is generated;
 /// each entry point returns early when the other flag is set.
 /// </summary>
 readonly Button install=new(){Content="Télécharger / activer",Padding=new System.Windows.Thickness(12,7,12,7)};readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMinutes(30)};bool checking,chatBusy;
 public MainWindow(){
  Title="Métis · modèles locaux";Width=1080;Height=800;MinWidth=760;MinHeight=600;WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=new SolidColorBrush(Color.FromRgb(246,244,239));Foreground=new SolidColorBrush(Color.FromRgb(38,39,34));
  // Report is the engine's status callback, so engine messages reach the status line through the
  // dispatcher.
  engine=new(settings,Report);
  var panel=new DockPanel{Margin=new System.Windows.Thickness(26)};
  var header=new StackPanel();DockPanel.SetDock(header,Dock.Top);header.Children.Add(new TextBlock{Text="Métis",FontFamily=new System.Windows.Media.FontFamily("Georgia"),FontSize=42});
  header.Children.Add(new TextBlock{Text="Un modèle sur votre ordinateur. Vos conversations restent ici.",FontSize=16,Margin=new System.Windows.Thickness(0,4,0,18)});
  var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};row.Children.Add(models);row.Children.Add(install);var refresh=new System.Windows.Controls.Button{Content="Actualiser",Padding=new System.Windows.Thickness(12,7,12,7),Margin=new System.Windows.Thickness(10,0,0,0)};row.Children.Add(refresh);header.Children.Add(row);
  header.Children.Add(new TextBlock{Text="Modèles expérimentaux : les réponses peuvent être incorrectes ou incohérentes.",Foreground=Brushes.SaddleBrown,Margin=new System.Windows.Thickness(0,10,0,8)});panel.Children.Add(header);
  var bottom=new StackPanel{Margin=new System.Windows.Thickness(0,14,0,0)};DockPanel.SetDock(bottom,Dock.Bottom);
  var composer=new DockPanel();DockPanel.SetDock(send,Dock.Right);composer.Children.Add(send);composer.Children.Add(input);bottom.Children.Add(composer);
  var controls=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new System.Windows.Thickness(0,10,0,0)};
  // Ignored while chatBusy, so the history that Send is about to extend or trim is not cleared
  // underneath it.
  var restart=new System.Windows.Controls.Button{Content="Nouvelle conversation",Margin=new System.Windows.Thickness(0,0,12,0)};restart.Click+=(_,_)=>{if(!chatBusy){history.Clear();conversation.Clear();}};controls.Children.Add(restart);
  var cancel=new System.Windows.Controls.Button{Content="Interrompre",Margin=new System.Windows.Thickness(0,0,15,0)};cancel.Click+=(_,_)=>operation?.Cancel();controls.Children.Add(cancel);
  var prefs=new System.Windows.Controls.Button{Content="Paramètres et API"};prefs.Click+=(_,_)=>Preferences();controls.Children.Add(prefs);
  // header and bottom are docked first and conversation is added last, so as the last child of the
  // DockPanel it fills the remaining space.
  bottom.Children.Add(controls);bottom.Children.Add(status);panel.Children.Add(bottom);panel.Children.Add(conversation);Content=panel;
  install.Click+=async(_,_)=>await DownloadSelected();
  refresh.Click+=async(_,_)=>await Check(false);send.Click+=async(_,_)=>await Send();
  // Shows the model description plus either its installed version or a note that it still has to
  // be downloaded.
  models.SelectionChanged+=(_,_)=>{if(models.SelectedItem is Model selected)Report(selected.Description+(settings.Installed.TryGetValue(selected.Id,out var own)?" · installé : "+own.Version:" · à télécharger"));};
  // Fills the picker with installed models before any catalog is fetched; Loaded repeats this and
  // then merges in the catalog.
  SetModels(settings.Installed.Values.ToArray());
  // The first check is awaited before the timer starts, so the first tick comes thirty minutes
  // after that check finishes.
  Loaded+=async(_,_)=>{SetModels(settings.Installed.Values.ToArray());StartApi();await Check(true);timer.Start();};
  // On close, cancelling lifetime first makes Report drop any further messages before the API and
  // engine are disposed.
  timer.Tick+=async(_,_)=>{if(settings.AutomaticUpdates)await Check(true);};Closed+=(_,_)=>{timer.Stop();lifetime.Cancel();operation?.Cancel();api?.Dispose();engine.Dispose();};
 }
 /// <summary>
 /// Lays out the content at 1028 x 696 and draws it at offset 26 on a 1080 x 748 bitmap over the
 /// window background, matching the 26-pixel panel margin: 1028 + 2 x 26 = 1080 and 696 + 2 x 26 =
 /// 748. The PNG replaces any file at destination.
 /// </summary>
 public void RenderPreview(string destination){
  var content=(FrameworkElement)Content;content.Width=1028;content.Height=696;content.Measure(new Size(content.Width,content.Height));content.Arrange(new Rect(0,0,content.Width,content.Height));content.UpdateLayout();
  var bitmap=new RenderTargetBitmap(1080,748,96,96,PixelFormats.Pbgra32);var visual=new DrawingVisual();using(var context=visual.RenderOpen()){context.DrawRectangle(Background,null,new Rect(0,0,1080,748));context.DrawRectangle(new VisualBrush(content),null,new Rect(26,26,1028,696));}bitmap.Render(visual);
  var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var file=File.Create(destination);encoder.Save(file);
 }
 /// <summary>
 /// Callable from any thread, since the update is posted to the dispatcher; once lifetime is
 /// cancelled, messages are dropped so nothing touches the closed window.
 /// </summary>
 void Report(string text){if(!lifetime.IsCancellationRequested)Dispatcher.InvokeAsync(()=>status.Text=text);}
 void SetModels(Model[] list){
  // A downloaded but retired model stays selectable.
  list=list.Concat(settings.Installed.Values.Where(own=>!list.Any(m=>m.Id==own.Id))).ToArray();
  // The current selection survives a refresh by Id, falling back to settings.Selected and then to
  // the first entry; with an empty list nothing is selected.
  var selected=(models.SelectedItem as Model)?.Id??settings.Selected;models.ItemsSource=list;models.SelectedItem=list.FirstOrDefault(m=>m.Id==selected)??list.FirstOrDefault();
 }
 async Task DownloadSelected(){
  if(models.SelectedItem is not Model model||checking||chatBusy)return;checking=true;install.IsEnabled=false;
  // Linked to lifetime so that either Interrompre or closing the window stops the install.
  operation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  // The transcript is reset only after a successful install, so a new model starts a new
  // conversation; a failed or cancelled install leaves the chat as it was.
  try{await engine.Install(model,new Progress<string>(Report),operation.Token);history.Clear();conversation.Clear();Report(model.Name+" "+model.Version+" actif. Vous pouvez lui parler.");}
  catch(OperationCanceledException){Report("Téléchargement interrompu. La version précédente est conservée.");}
  catch(Exception error){Report(error.Message);}
  finally{checking=false;install.IsEnabled=true;operation.Dispose();operation=null;}
 }
 /// <summary>
 /// Permission callback handed to Engine.Chat. With WebSearch on it resolves to true at once;
 /// otherwise it shows a modal dialog on the UI thread through Dispatcher.InvokeAsync and exposes
 /// the answer as a Task that the engine can await from any thread.
 /// </summary>
 Task<bool> AllowSearch(string query)=>settings.WebSearch?Task.FromResult(true):Dispatcher.InvokeAsync(()=>{
  var window=new Window{Title="Recherche sur Wikipédia",Owner=this,Width=540,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Background};
  var panel=new StackPanel{Margin=new System.Windows.Thickness(24)};
  panel.Children.Add(new TextBlock{Text="Métis voudrait chercher sur Wikipédia :",FontSize=15,Margin=new System.Windows.Thickness(0,0,0,8)});
  panel.Children.Add(new TextBlock{Text="« "+query+" »",FontSize=15,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Margin=new System.Windows.Thickness(0,0,0,10)});
  panel.Children.Add(new TextBlock{Text="Cette requête serait envoyée à fr.wikipedia.org (Wikimedia Foundation). Le reste de la conversation reste sur votre ordinateur. Sans recherche, Métis répond avec ce qu’il sait, souvent peu.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray,Margin=new System.Windows.Thickness(0,0,0,16)});
  var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
  // Each button runs its action and then closes the dialog, which ends ShowDialog.
  Button Choice(string label,Action act){var button=new Button{Content=label,Padding=new System.Windows.Thickness(12,6,12,6),Margin=new System.Windows.Thickness(8,0,0,0)};button.Click+=(_,_)=>{act();window.Close();};row.Children.Add(button);return button;}
  // allowed starts false, so closing the dialog or pressing Escape counts as a refusal; the
  // always-allow choice also saves WebSearch, and Enter triggers the one-time allow.
  bool allowed=false;Choice("Refuser",()=>allowed=false).IsCancel=true;Choice("Toujours autoriser",()=>{allowed=true;settings.WebSearch=true;Store.Save(settings);});Choice("Autoriser cette fois",()=>allowed=true).IsDefault=true;
  panel.Children.Add(row);window.Content=panel;window.ShowDialog();return allowed;
 }).Task;
 async Task Send(){
  // The trimmed question is added to history as a user message before the call, and the picker,
  // install and send buttons stay disabled until finally.
  if(chatBusy||checking||string.IsNullOrWhiteSpace(input.Text))return;var question=input.Text.Trim();input.Clear();chatBusy=true;send.IsEnabled=false;install.IsEnabled=false;models.IsEnabled=false;history.Add(new("user",question));conversation.AppendText("Vous\n"+question+"\n\n");conversation.ScrollToEnd();
  operation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  // result.Full, not the displayed Text, is what history keeps. The assistant entry is added only
  // on success; on cancel or error the catch blocks remove the user question added above, while
  // the transcript still shows it.
  try{var result=await engine.Chat(history,160,operation.Token,AllowSearch);history.Add(new("assistant",result.Full));
   // An empty answer is replaced by a message that depends on whether any sources were found.
   var shown=result.Text.Length>0?result.Text:(result.Sources.Count>0?"Je n’ai pas su formuler de réponse à partir de ces résultats.":"Je n’ai pas su répondre. Reformulez la question ?");
   // Sources are numbered from 1, for example "Sources : [1] A url · [2] B", and the URL is left
   // out when empty.
   var sources=result.Sources.Count==0?"":"\nSources : "+string.Join(" · ",result.Sources.Select((s,i)=>$"[{i+1}] {s.Title}{(s.Url.Length>0?" "+s.Url:"")}"));
   conversation.AppendText("Métis\n"+shown+sources+"\n\n");Report($"{result.Tokens} jetons générés · traitement local"+(result.Queries.Count>0?$" · {result.Queries.Count} recherche(s) sur fr.wikipedia.org":""));
  }catch(OperationCanceledException){engine.Stop();Report("Génération interrompue.");history.RemoveAt(history.Count-1);}
  catch(Exception error){Report(error.Message);history.RemoveAt(history.Count-1);}
  finally{chatBusy=false;send.IsEnabled=true;install.IsEnabled=true;models.IsEnabled=true;operation.Dispose();operation=null;conversation.ScrollToEnd();}
 }
 /// <summary>
 /// automatic is true for the load and timer calls and false for Actualiser; the catalog is always
 /// refreshed, but updates run only when AutomaticUpdates is on or the check was requested by hand.
 /// </summary>
 async Task Check(bool automatic){
  if(checking||engine.Busy||chatBusy)return;checking=true;
  try{var catalog=await Store.CatalogAsync(lifetime.Token);SetModels(catalog.Models);
   if(settings.AutomaticUpdates||!automatic){
    // Updates only the selected installed model, and only when the catalog version is strictly
    // higher; a malformed version makes Version.Parse throw, which ends in the catalog-unavailable
    // message below.
    if(settings.Selected is string id&&settings.Installed.TryGetValue(id,out var current)&&catalog.Models.FirstOrDefault(m=>m.Id==id) is {} next&&Version.Parse(next.Version)>Version.Parse(current.Version)){
     // Runs on the lifetime token rather than operation, so Interrompre cannot stop this update;
     // closing the window can.
     await engine.Install(next,new Progress<string>(Report),lifetime.Token);Report($"Poids mis à jour : {next.Name} {next.Version}. Version précédente conservée.");
    }
    // Checked again because the model install above was awaited and a chat may have started in the
    // meantime.
    if(!engine.Busy&&!chatBusy){
    using var response=await Store.Http.GetAsync("https://updates.example/downloads/metis/installer.json",lifetime.Token);
    // Goes on only when the manifest parses and its version is above Store.Version.
    if(response.IsSuccessStatusCode){var release=JsonSerializer.Deserialize<Release>(await response.Content.ReadAsStringAsync(lifetime.Token),Store.Json);if(release is not null&&Version.TryParse(release.Version,out var available)&&available>Version.Parse(Store.Version)){
      // Requires a lowercase 64-character hex SHA-256 and a size from 1 byte to 1 GiB
      // (1,073,741,824 bytes), both of which Store.Download receives.
      if(!Regex.IsMatch(release.Sha256,"^[a-f0-9]{64}$")||release.Size<1||release.Size>1_073_741_824)throw new Exception("Manifeste de mise à jour invalide.");
      // The manifest URL reaches Store.Download only after Store.TrustedUrl has been given it
      // together with the expected path prefix; the file name carries the release version.
      var target=Path.Combine(Store.Data,"updates","Metis-"+release.Version+"-setup.exe");await Store.Download(Store.TrustedUrl(release.Url,"/downloads/metis/installers/"),target,release.Size,release.Sha256,new Progress<string>(Report),lifetime.Token);
      // Skipped if work started during the download; otherwise the installer starts with this
      // process id after --wait-pid and the window closes.
      if(!engine.Busy&&!chatBusy){Process.Start(new ProcessStartInfo(target){UseShellExecute=true,ArgumentList={"--update","--wait-pid",Environment.ProcessId.ToString()}});Close();}
    }}}
   }
   // Prompts for a first install when no model has been chosen yet.
   if(settings.Selected is null)Report("Choisissez un modèle puis cliquez sur Télécharger / activer.");
  }catch(OperationCanceledException)when(lifetime.IsCancellationRequested){}catch(Exception error){Report("Catalogue indisponible. Les modèles installés restent utilisables. "+error.Message);}
  finally{checking=false;}
 }
 /// <summary>
 /// Disposes any running API first, so toggling the setting restarts the server; on failure the
 /// half-built instance is disposed and the error goes to the status line.
 /// </summary>
 void StartApi(){
  api?.Dispose();api=null;if(!settings.ApiEnabled)return;
  try{api=new(settings,engine,Report);api.Start();Report("API locale active : http://127.0.0.1:17864/v1");}
  catch(Exception error){api?.Dispose();api=null;Report("API locale : "+error.Message);}
 }
 /// <summary>
 /// Modal settings window in which each checkbox takes effect and is saved at the moment it is
 /// clicked.
 /// </summary>
 void Preferences(){
  var window=new Window{Title="Paramètres · Métis "+Store.Version,Owner=this,Width=640,Height=560,WindowStartupLocation=WindowStartupLocation.CenterOwner};
  var panel=new StackPanel{Margin=new System.Windows.Thickness(25)};
  var auto=new CheckBox{Content="Télécharger automatiquement les mises à jour (application et modèle actif)",IsChecked=settings.AutomaticUpdates,Margin=new System.Windows.Thickness(0,0,0,15)};
  auto.Click+=(_,_)=>{settings.AutomaticUpdates=auto.IsChecked==true;Store.Save(settings);};panel.Children.Add(auto);
  // The box is ticked when a Metis value exists in the per-user Run key; the key may not exist,
  // hence the null-conditional, and it stays open until the dialog closes.
  using var runRegistry=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");var startup=new CheckBox{Content="Lancer Métis au démarrage de Windows",IsChecked=runRegistry?.GetValue("Metis")!=null,Margin=new System.Windows.Thickness(0,0,0,15)};
  // Writes the quoted executable path or removes the value; the false argument makes removing an
  // absent value a no-op.
  startup.Click+=(_,_)=>{using var registry=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");if(startup.IsChecked==true)registry.SetValue("Metis","\""+Environment.ProcessPath+"\"");else registry.DeleteValue("Metis",false);};panel.Children.Add(startup);
  var search=new CheckBox{Content="Autoriser les recherches sur Wikipédia (fr.wikipedia.org) sans demander à chaque fois",IsChecked=settings.WebSearch,Margin=new System.Windows.Thickness(0,0,0,4)};
  search.Click+=(_,_)=>{settings.WebSearch=search.IsChecked==true;Store.Save(settings);};panel.Children.Add(search);
  panel.Children.Add(new TextBlock{Text="Seule la requête écrite par Métis part vers Wikipédia, jamais la conversation. L’API locale ne cherche que si cette case est cochée.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray,FontSize=12,Margin=new System.Windows.Thickness(0,0,0,15)});
  // Saves the choice and restarts or stops the API at once through StartApi.
  var enabled=new CheckBox{Content="Activer l’API locale compatible OpenAI",IsChecked=settings.ApiEnabled,Margin=new System.Windows.Thickness(0,0,0,15)};enabled.Click+=(_,_)=>{settings.ApiEnabled=enabled.IsChecked==true;Store.Save(settings);StartApi();};panel.Children.Add(enabled);
  panel.Children.Add(new TextBlock{Text="Adresse : http://127.0.0.1:17864/v1\nClé locale (à garder sur votre ordinateur) :",Margin=new System.Windows.Thickness(0,5,0,10)});
  // Read-only, so the key can be selected and copied but not edited here.
  var key=new TextBox{Text=settings.ApiKey,IsReadOnly=true,FontFamily=new System.Windows.Media.FontFamily("Consolas"),FontSize=12};panel.Children.Add(key);
  var copy=new Button{Content="Copier la clé API",Padding=new System.Windows.Thickness(10),Margin=new System.Windows.Thickness(0,8,0,10)};copy.Click+=(_,_)=>System.Windows.Clipboard.SetText(settings.ApiKey);panel.Children.Add(copy);
  panel.Children.Add(new TextBlock{Text="Les poids et réglages sont conservés dans :\n"+Store.Data+"\n\nLe chat reste utilisable lorsque les mises à jour ou l’API sont désactivées.",TextWrapping=TextWrapping.Wrap});
  window.Content=panel;window.ShowDialog();
 }
}
