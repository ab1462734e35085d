using System;
using System.Collections.Generic;
using System.Linq;
using World;

namespace GameRunner;

public sealed class VoiceCaster
    {
        readonly IReadOnlyList<VoiceSpec> _pool;
        readonly IReadOnlyList<VoiceSpec> _roster;
        readonly HashSet<string>? _available;
        readonly Dictionary<string,string> _cast=new();
        public VoiceCaster(IReadOnlyList<VoiceSpec> pool,IReadOnlyList<VoiceSpec>? roster=null,
            IEnumerable<string>? available=null)
        {
            _pool=pool??Array.Empty<VoiceSpec>();
            _roster=roster??_pool;
            _available=available==null?null:new(available,StringComparer.Ordinal);
        }
        /// Builds the pool from legacy female and male name lists.
        public VoiceCaster(IReadOnlyList<string> female,IReadOnlyList<string> male,IEnumerable<string>? available=null)
            :this(GenderSpecs(female,male),available:available){}

        public void Cast(IEnumerable<Entity> speakers)
        {
            var taken=new HashSet<string>(StringComparer.Ordinal);
            var want=new List<(Entity entity,IReadOnlyList<string> tags,IReadOnlyList<VoiceSpec> search)>();
            foreach(var e in speakers)
            {
                if(!e.Animate)continue;
                var voice=e.Voice.Trim();
                // A fixed voice is claimed before any ranked assignment, so tag searches can never
                // hand it to someone else.
                if(Fixed(voice))
                {
                    _cast[e.Id]=voice;taken.Add(voice);
                    continue;
                }
                var tags=voice.Length==0?Array.Empty<string>():Voices.Query(voice);
                // A voice with no tags, or only gender tags, searches the whole pool. Any other
                // tag narrows the search to the roster.
                bool plain=tags.Count==0||tags.All(Gendered);
                var search=plain?_pool:_roster;
                want.Add((e,tags,search));
            }
            (string Id,int Rank,IReadOnlyList<VoiceSpec> Specs) Ranked(string id,IReadOnlyList<string> tags,
                IReadOnlyList<VoiceSpec> search)
            {
                var detail=Voices.Rank(id,tags,search);
                // When the tagged search finds nothing, the speaker falls back to an untagged
                // search of the pool with rank 0. Speakers with more tags are assigned first, and
                // ties are broken by id.
                return detail.Count>0?(id,tags.Count,(IReadOnlyList<VoiceSpec>)detail)
                    :(id,0,(IReadOnlyList<VoiceSpec>)Voices.Rank(id,Array.Empty<string>(),_pool));
            }
            foreach(var kv in Voices.Assign(want.Select(q=>Ranked(q.entity.Id,q.tags,q.search))
                    .OrderByDescending(p=>p.Rank).ThenBy(p=>p.Id,StringComparer.Ordinal)
                    .Select(p=>(p.Id,p.Specs)),taken))
                _cast[kv.Key]=kv.Value;
        }
        public string? Voice(string id)=>_cast.TryGetValue(id,out var v)?v:null;
        /// A voice string is a catalog id when one matches exactly and otherwise a tag
        /// list to query; a single word that is no tag still places an out-of-roster voice verbatim.
        bool Fixed(string voice)
        {
            if(voice.Length==0)return false;
            // Given an availability set, only its exact entries count as fixed.
            if(_available!=null)return _available.Contains(voice);
            if(_pool.Concat(_roster).Any(v=>string.Equals(v.Id,voice,StringComparison.Ordinal)))return true;
            // A single word that is no known tag is taken as a literal voice id, even when no
            // catalog lists it.
            return !voice.Contains(' ')&&!IsTagWord(voice);
        }
        bool IsTagWord(string word)=>Gendered(word)||_roster.Any(v=>v.Has(word))
            ||Voices.Query(word).Any(t=>Gendered(t)||_roster.Any(v=>v.Has(t)));
        static bool Gendered(string tag)=>tag.Equals("female",StringComparison.OrdinalIgnoreCase)
            ||tag.Equals("male",StringComparison.OrdinalIgnoreCase);
        /// Wraps the legacy loose names as specs; a name in both lists stays unisex.
        static IReadOnlyList<VoiceSpec> GenderSpecs(IReadOnlyList<string>? female,IReadOnlyList<string>? male)
        {
            var list=new List<VoiceSpec>();var seen=new HashSet<string>(StringComparer.Ordinal);
            foreach(var v in female??Array.Empty<string>())if(seen.Add(v))
                list.Add(new(v,v,(male!=null&&male.Contains(v)?"":"female")+"|||"));
            foreach(var v in male??Array.Empty<string>())if(seen.Add(v))
                list.Add(new(v,v,"male|||"));
            return list;
        }
    }
