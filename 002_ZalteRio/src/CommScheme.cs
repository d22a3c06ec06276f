using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>How HR pays commission (setting hr_comm_scheme, JSON): whether each period's
    /// commission waits for a manager's approval, whether returns take commission back, and
    /// team targets: once a branch's sales in the period reach the target, everyone credited
    /// with sales there earns a bonus percent on their own sales.</summary>
    public class CommScheme
    {
        public class Team
        {
            public string Branch = "";
            /// <summary>Minor units.</summary>
            public long Target;
            public decimal Pct;
        }

        public bool Approve;
        public bool Clawback = true;
        public List<Team> Teams = new List<Team>();

        public Team TeamOf(string branch)
        {
            foreach (Team t in Teams) if (t.Branch == branch) return t;
            return null;
        }

        public string ToJson()
        {
            var teams = new List<object>();
            foreach (Team t in Teams)
                teams.Add(JsonText.Obj().Set("branch", t.Branch).Set("target", t.Target).Set("pct", HrKeys.Dec(t.Pct)));
            return JsonText.Write(JsonText.Obj().Set("approve", Approve).Set("clawback", Clawback).Set("teams", teams));
        }

        public static CommScheme FromJson(string json)
        {
            var s = new CommScheme();
            if (string.IsNullOrWhiteSpace(json)) return s;
            object o;
            try { o = JsonText.Parse(json); } catch (Exception) { return s; }
            if (o == null) return s;
            s.Approve = JsonText.Bool(o, "approve");
            s.Clawback = JsonText.Bool(o, "clawback", true);
            foreach (object t in JsonText.Arr(o, "teams"))
            {
                var team = new Team { Branch = JsonText.Str(t, "branch"), Target = JsonText.Long(t, "target"), Pct = HrKeys.Dec(JsonText.Str(t, "pct")) };
                if (team.Target > 0 && team.Pct > 0 && team.Pct <= 100) s.Teams.Add(team);
            }
            return s;
        }
    }
}
