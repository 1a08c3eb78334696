/*
 * EF Core context over a SQLite file in the application base directory, so the file does not move
 * when the current directory changes.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;

namespace SolriRio.Data
{
    /// <summary>
    /// 本地SQLite数据库，首次使用时在程序目录下创建
    /// </summary>
    public class SolriRioContext : DbContext
    {
        static SolriRioContext()
        {
            // Runs once before the first use of the type; EnsureCreated creates a missing database
            // with its tables and leaves an existing one unchanged.
            using (var db = new SolriRioContext())
            {
                db.Database.EnsureCreated();
            }
        }

        public DbSet<Member> Members { get; set; }

        public DbSet<SystemConfiguration> SystemConfigurations { get; set; }

        public DbSet<WordBook> WordBooks { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite("Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolriRio.db"));
        }
    }
}
