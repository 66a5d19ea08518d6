<?xml version="1.0" encoding="utf-8"?>
<!-- A book's target: target_type is PDF or WebHelp2 (HTML5), toc_path the book's table of contents. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:ait="http://www.authorit.com/xml/authorit" exclude-result-prefixes="ait">
  <xsl:param name="target_type" select="'WebHelp2'"/>
  <xsl:param name="toc_path" select="''"/>
  <xsl:template match="/ait:Book">
    <CatapultTarget Version="1" Type="{$target_type}" MasterToc="{$toc_path}"
                    MasterStylesheet="/Content/Resources/Stylesheets/authorit.css">
      <xsl:attribute name="Title">
        <xsl:choose>
          <xsl:when test="$target_type = 'PDF'"><xsl:value-of select="ait:PrintTitle"/></xsl:when>
          <xsl:otherwise><xsl:value-of select="ait:WebTitle"/></xsl:otherwise>
        </xsl:choose>
      </xsl:attribute>
    </CatapultTarget>
  </xsl:template>
</xsl:stylesheet>
