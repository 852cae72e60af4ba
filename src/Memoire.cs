/*
 * Packs a conversation into a token budget: newer history is kept whole, and older user statements
 * that fall out of it are carried as a short memory. Build sizes both parts with the caller's
 * counter and repeats until the memory and the window it displaces agree.
 */
using System.Text.RegularExpressions;
namespace Metis;
public static class Memoire
{
    public const int Budget=280;
    static string Piece(Message m)=>$"### {(m.Role=="user"?"User":m.Role=="assistant"?"Assistant":"System")}\n{m.Content.Trim()}\n\n";
    public static bool Declarative(string text){var trimmed=text.Trim();return trimmed.Length>0&&!trimmed.EndsWith('?');}
    /// <summary>
    /// Scores how much detail a statement holds: 2 for any digit, 1 for each capitalised word after
    /// the first unless it starts like L', and 1 for a French first-person marker, so "Mon frère
    /// Paul a 12 ans" scores 2+1+1=4.
    /// </summary>
    public static int Information(string text)
    {
        var trimmed=text.Trim();
        var score=Regex.IsMatch(trimmed,"\\d")?2:0;
        var words=Regex.Matches(trimmed,@"[\w’'-]+").Select(m=>m.Value).ToList();
        score+=words.Skip(1).Count(w=>char.IsUpper(w[0])&&!Regex.IsMatch(w,"^[A-Z]['’]"));
        if(Regex.IsMatch(trimmed,"\\b(mon|ma|mes|notre|nos)\\b|m['’]appelle|\\bj['’]habite\\b|\\bje suis\\b",RegexOptions.IgnoreCase))score++;
        return score;
    }
    public static async Task<(List<Message> Messages,int Evicted)> Build(Message system,IReadOnlyList<Message> history,string current,Func<string,Task<int>> count,int context,int reserve)
    {
        var cache=new Dictionary<string,int>();
        async Task<int> Count(string s){if(!cache.TryGetValue(s,out var c))cache[s]=c=await count(s);return c;}
        async Task<int> Sum(List<(int I,Message M)> l){var s=0;foreach(var e in l)s+=await Count("- "+e.M.Content.Trim()+"\n");return s;}
        var currentSize=await Count("### Assistant\n"+current)+1;
        var room=context-reserve-currentSize;
        var systemSize=await Count(Piece(system));
        // Memory may take at most half the room left after the system message, and never more than
        // Budget.
        var allowance=Math.Min(Budget,(room-systemSize)/2);
        var keep=new List<(int I,Message M)>();
        var start=history.Count;
        for(var iter=0;iter<8;iter++)
        {
            var old=0;
            foreach(var e in keep)old+=await Count(Piece(e.M));
            var recentRoom=room-systemSize-old;
            start=history.Count;
            var used=0;
            for(var i=history.Count-1;i>=0;i--)
            {
                var n=await Count(Piece(history[i]));
                // The newest message is always kept, even when it alone overflows recentRoom.
                if(used+n>recentRoom&&start<history.Count)break;
                used+=n;start=i;
            }
            var evicted=new List<(int I,Message M)>();
            for(var k=0;k<start;k++)if(history[k].Role=="user"&&Declarative(history[k].Content))evicted.Add((k,history[k]));
            while(evicted.Count>0&&await Sum(evicted)>allowance)evicted.RemoveAt(Enumerable.Range(0,evicted.Count).OrderBy(k=>Information(evicted[k].M.Content)).ThenBy(k=>k).First());
            // Stops once the chosen set repeats; on the eighth pass the previous set is returned
            // instead.
            if(evicted.Select(e=>e.I).SequenceEqual(keep.Select(e=>e.I))||iter==7)break;
            keep=evicted;
        }
        var r=new List<Message>{system};
        r.AddRange(keep.Select(e=>e.M));r.AddRange(history.Skip(start));
        return (r,keep.Count);
    }
}
