<?xml version="1.0" encoding="UTF-8"?>
<SiteVersion>
  <Version>2.0.0.0</Version>
</SiteVersion>
